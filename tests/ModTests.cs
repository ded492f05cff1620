using System.Reflection;
using System.Runtime.InteropServices;
using BrutalistickMP.Core;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;
using Xunit;

namespace BrutalistickMP.Tests;

/// <summary>
/// The mod's own helpers, run against the stand-ins the way the mod runs them.
/// </summary>
public sealed class ModTests : IDisposable
{
    private readonly List<IDisposable> _owned = new();

    public void Dispose()
    {
        foreach (var d in _owned) d.Dispose();
    }

    /// <summary>Runs engine frames with standard output captured; returns what was printed.</summary>
    private static string Frames(int count, float dt = 0.1f, Action? everyFrame = null)
    {
        // Console.Out is process-wide, so it is swapped for a StringWriter and put back in
        // finally, even if a frame throws; anything other threads print meanwhile is captured too.
        var was = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            for (int i = 0; i < count; i++)
            {
                // everyFrame runs after each frame; Frames(45, everyFrame: toast.Update) is 45
                // frames of 0.1 s, or 4.5 s of game time.
                EngineLoop.RunFrame(dt);
                everyFrame?.Invoke();
            }
        }
        finally { Console.SetOut(was); }
        return printed.ToString();
    }

    [Fact]
    public void EveryPatch_FindsItsTargetInTheGame()
    {
        Patched.Ensure();
        var harmony = new Harmony("BrutalistickMP.Tests");
        var patched = harmony.GetPatchedMethods().Select(m => $"{m.DeclaringType!.Name}.{m.Name}").ToList();
        Assert.Contains("ColliderBridge.HitByBullet", patched);
        Assert.Contains("MissionAcceptUI.AcceptMission", patched);
        Assert.Contains("SliceOnInputCustom.InitiateSlicing", patched);
        // Exactly two patched methods may be named ForceUnbalance.
        Assert.Equal(2, harmony.GetPatchedMethods().Count(m => m.Name == "ForceUnbalance"));
        // Counts the classes carrying [HarmonyPatch] in the mod's assembly and expects one patched
        // method per class, less the two probe classes; with 12 such classes the list must hold
        // 10.
        var patchClasses = typeof(MultiplayerMod).Assembly.GetTypes().Count(t => t.GetCustomAttributes<HarmonyPatch>().Any());
        // The probe's two patches are left out unless --bmp-probe is given.
        Assert.Equal(patchClasses - 2, patched.Count);
    }

    /// <summary>
    /// F9 is virtual key 0x78; BmpSetKey sets the down state of the key that Keys.Pressed then
    /// reads.
    /// </summary>
    [DllImport("user32")]
    private static extern void BmpSetKey(int vKey, int down);

    [Fact]
    public void AKey_IsPressedOnlyOnTheFrameItGoesDown()
    {
        const int f9 = 0x78;
        Assert.False(Keys.Pressed(f9));
        BmpSetKey(f9, 1);
        Assert.True(Keys.Pressed(f9));
        Assert.False(Keys.Pressed(f9));
        BmpSetKey(f9, 0);
        Assert.False(Keys.Pressed(f9));
        BmpSetKey(f9, 1);
        Assert.True(Keys.Pressed(f9));
        // Releases F9 so later tests start with the key up.
        BmpSetKey(f9, 0);
    }

    [Fact]
    public void Paths_NameAPartBelowItsRoot_AndFindItAgain()
    {
        var root = new GameObject("Enemy").transform;
        var hips = new GameObject("Hips").transform;
        hips.SetParent(root);
        var spine = new GameObject("Spine").transform;
        spine.SetParent(hips);
        // A second child is also named Spine; Resolve must still return the first one.
        new GameObject("Spine").transform.SetParent(hips);

        Assert.Equal("Hips/Spine", Paths.Of(spine, root));
        // The root itself has an empty path and resolves from an empty one; a missing part gives
        // null.
        Assert.Equal("", Paths.Of(root, root));
        Assert.Same(spine, Paths.Resolve(root, "Hips/Spine"));
        Assert.Same(root, Paths.Resolve(root, ""));
        Assert.Null(Paths.Resolve(root, "Hips/Head"));
    }

    [Fact]
    public void ItemCatalog_FindsPrefabsByName_AndForgetsThemOnRequest()
    {
        // The static list is put back in finally and the cache is forgotten, so other tests see
        // neither this list nor its cached prefab.
        var saved = SpawnGunManager.spawnableItems;
        try
        {
            var pistol = new GameObject("9mmPistol");
            SpawnGunManager.spawnableItems = new Il2CppSystem.Collections.Generic.List<SpawnableItemInfo>();
            // The entry's spawnableName is Pistol, yet Find matches the prefab's object name
            // 9mmPistol, and Pistol finds nothing.
            SpawnGunManager.spawnableItems.Add(new SpawnableItemInfo { spawnableName = "Pistol", itemPrefab = pistol });
            ItemCatalog.Forget();

            Assert.Same(pistol, ItemCatalog.Find("9mmPistol"));
            Assert.Null(ItemCatalog.Find("Pistol"));
            // BaseName strips (Clone) with or without a space before it and leaves other names
            // unchanged.
            Assert.Equal("9mmPistol", ItemCatalog.BaseName("9mmPistol(Clone)"));
            Assert.Equal("Crate", ItemCatalog.BaseName("Crate (Clone)"));
            Assert.Equal("Crate", ItemCatalog.BaseName("Crate"));

            // Found prefabs are kept until forgotten.
            SpawnGunManager.spawnableItems.Clear();
            Assert.Same(pistol, ItemCatalog.Find("9mmPistol"));
            ItemCatalog.Forget();
            Assert.Null(ItemCatalog.Find("9mmPistol"));
        }
        finally
        {
            SpawnGunManager.spawnableItems = saved;
            ItemCatalog.Forget();
        }
    }

    [Fact]
    public void Toast_FloatsInFrontOfTheHead_ThenGoes()
    {
        // Tagged MainCamera so that Camera.main finds it; it stands at (1, 1.7, 0), turned 90
        // degrees about y.
        var camera = new GameObject("Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new UnityEngine.Vector3(1, 1.7f, 0);
        camera.transform.rotation = UnityEngine.Quaternion.Euler(0, 90, 0);
        PlayerRig.Reset();
        var toast = new VrToast();

        var shown = Frames(1, everyFrame: () => toast.Show("Hosting."));
        var text = UnityEngine.Object.FindObjectsOfType<TextMesh>().Single(t => t.name == "Toast");
        var head = PlayerRig.Head;
        Assert.Contains("world text 'Toast': Hosting.", shown);
        // The toast must sit 1.2 units along the head's forward from the head, within 0.001.
        Assert.True(UnityEngine.Vector3.Distance(head.position + head.forward * 1.2f, text.transform.position) < 0.001f);

        // After 4.5 s of Update calls, the toast's text object is no longer active.
        Frames(45, everyFrame: toast.Update);
        Assert.False(text.gameObject.activeInHierarchy);
        UnityEngine.Object.Destroy(camera);
    }

    [Fact]
    public void AnAvatar_ShowsOnlyInOurSceneAndWhileItsPlayerKeepsSending()
    {
        var avatar = new RemoteAvatar("Friend", new Color(1, 0, 0), 42);
        // Searches inactive objects too, since the avatar's root may be hidden, and takes the last
        // one with the avatar's name.
        var root = UnityEngine.Object.FindObjectsOfType<GameObject>(true).Last(g => g.name == "BrutalistickMP Avatar (Friend)");
        int here = SceneHash.Of("Farmland");
        var pose = new PoseData
        {
            HeadPos = new(0, 1.7f, 2), ChestPos = new(0, 1.4f, 2), PelvisPos = new(0, 1, 2), LeftHandPos = new(-0.3f, 1.2f, 2), RightHandPos = new(0.3f, 1.2f, 2),
            HeadRot = System.Numerics.Quaternion.Identity, ChestRot = System.Numerics.Quaternion.Identity, PelvisRot = System.Numerics.Quaternion.Identity,
            LeftHandRot = System.Numerics.Quaternion.Identity, RightHandRot = System.Numerics.Quaternion.Identity,
        };
        // A pose stamped with this scene's hash makes the avatar show.
        avatar.Push(new PoseMsg { Time = 1, SceneHash = here, Pose = pose });
        avatar.Update(0.02f, here, null!);
        Assert.True(root.activeSelf);

        // An update with another scene's hash hides it.
        avatar.Update(0.02f, SceneHash.Of("MainHub"), null!);
        Assert.False(root.activeSelf);

        // Three seconds without a pose is a player who stopped sending.
        avatar.Update(3f, here, null!);
        Assert.False(root.activeSelf);
        // A fresh pose with a later Time brings it back.
        avatar.Push(new PoseMsg { Time = 2, SceneHash = here, Pose = pose });
        avatar.Update(0.02f, here, null!);
        Assert.True(root.activeSelf);
        avatar.Destroy();
    }

    [Fact]
    public void Panel_ShowsTheSessionWhenVisible_AndNothingWhenHidden()
    {
        // Transports 1 and 2 appear to the other side as Local1 and Local2, as the panel's Role
        // line shows.
        var hostTransport = new LocalUdpTransport(1);
        var clientTransport = new LocalUdpTransport(2);
        _owned.Add(hostTransport);
        _owned.Add(clientTransport);
        var host = new Session(hostTransport, new SessionOptions());
        var client = new Session(clientTransport, new SessionOptions());
        host.StartHosting();
        client.StartLooking();
        double now = 0;
        // Steps 50 ms of session time at a time, up to 200 steps, until the client has a peer; the
        // short real sleep lets datagrams arrive between ticks.
        for (int i = 0; i < 200 && client.Peers.Count == 0; i++)
        {
            now += 0.05;
            host.Tick(now);
            client.Tick(now);
            Thread.Sleep(2);
        }
        // Another 30 steps, or 1.5 s of session time, before the panel is read.
        for (int i = 0; i < 30; i++)
        {
            now += 0.05;
            host.Tick(now);
            client.Tick(now);
            Thread.Sleep(2);
        }

        var overlay = new DesktopOverlay();
        // With Visible false, the panel prints no Role line.
        var hidden = Frames(2, everyFrame: () => overlay.Draw(client, true, false));
        Assert.DoesNotContain("Role", hidden);

        overlay.Visible = true;
        // With the second and third arguments true, the panel shows the host, its round trip and
        // Echo test: on; with the second argument false, it says Waiting for Steam instead.
        var shown = Frames(2, everyFrame: () => overlay.Draw(client, true, true));
        Assert.Contains("Role: Client on Local1", shown);
        Assert.Matches(@"  Local1 \d+ ms", shown);
        Assert.Contains("Host heard: Local1 1/4", shown);
        Assert.Contains("Echo test: on", shown);

        Assert.Contains("Waiting for Steam", Frames(2, everyFrame: () => overlay.Draw(client, false, false)));
        overlay.Visible = false;
        Assert.Contains("panel hidden", Frames(2, everyFrame: () => overlay.Draw(client, true, false)));
    }
}
