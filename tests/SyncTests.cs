/*
 * Runs the mod's game-side sync between a host session and a client session in one process, with
 * the mod's Harmony patches applied and game objects built in the test. Pair connects the two,
 * hands the mod's session messages to the mod's private handler through reflection, and records
 * the raw bodies the other side receives for the tests to decode. It also resets the static sync
 * state, proxies and catalog before and after each test. The tests check that a client cannot
 * start a mission, that the host's menu actions are repeated, that only hand grabs share items,
 * the spawn gun's requests, enemy targeting, and grabs on enemies.
 */
using System.Reflection;
using BrutalistickMP.Core;
using HarmonyLib;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using UnityEngine;
using Xunit;

namespace BrutalistickMP.Tests;

/// <summary>The mod's patches, applied once for the whole test run as MelonLoader would.</summary>
internal static class Patched
{
    private static bool _done;

    public static void Ensure()
    {
        // Only the first call patches; later calls return at once.
        if (_done) return;
        _done = true;
        // Applies every patch in the mod's assembly, under an id kept apart for the tests.
        new Harmony("BrutalistickMP.Tests").PatchAll(typeof(MultiplayerMod).Assembly);
    }
}

/// <summary>
/// A host and a client in one process; one of them is the mod's session, its messages routed as
/// the mod routes them, and what the other receives is kept.
/// </summary>
internal sealed class Pair : IDisposable
{
    /// <summary>
    /// Slots 1 and 2, the same ports SessionTests binds, so it relies on test parallelisation being
    /// turned off for the assembly.
    /// </summary>
    private readonly LocalUdpTransport _hostTransport = new(1), _clientTransport = new(2);
    public readonly Session Host, Client, Other;
    /// <summary>
    /// Each entry holds the message type and the bytes left after it, in the order received.
    /// </summary>
    public readonly List<(MsgType Type, byte[] Body)> Received = new();
    private double _now;

    /// <summary>The game's catalog, which a test may replace; it is put back afterwards.</summary>
    private readonly Il2CppSystem.Collections.Generic.List<SpawnableItemInfo> _catalog = SpawnGunManager.spawnableItems;

    /// <summary>
    /// The mod's non-public static Session property. Setting it makes mod code act through this
    /// pair's session.
    /// </summary>
    private static readonly PropertyInfo ModSession = typeof(MultiplayerMod).GetProperty("Session", BindingFlags.NonPublic | BindingFlags.Static)!;

    public Pair(bool modIsClient)
    {
        Patched.Ensure();
        Host = new Session(_hostTransport, new SessionOptions());
        Client = new Session(_clientTransport, new SessionOptions());
        var mod = modIsClient ? Client : Host;
        Other = modIsClient ? Host : Client;
        // Binds the mod's static OnGameMessage so incoming messages reach mod code as they would
        // in the game.
        mod.GameMessage += (Session.GameMessageHandler)Delegate.CreateDelegate(typeof(Session.GameMessageHandler),
            typeof(MultiplayerMod).GetMethod("OnGameMessage", BindingFlags.NonPublic | BindingFlags.Static)!);
        Other.GameMessage += (ulong from, MsgType type, ref PacketReader r) =>
        {
            var body = new List<byte>();
            while (r.Remaining > 0) body.Add(r.ReadByte());
            Received.Add((type, body.ToArray()));
        };
        // The mod's session is set first, then sync state left by any earlier test is cleared
        // before connecting.
        ModSession.SetValue(null, mod);
        EnemySync.OnSessionEnded();
        ItemSync.OnSessionEnded();
        Host.StartHosting();
        Client.StartLooking();
        Until(() => Client.Role == Role.Client && Host.Peers.Count == 1);
    }

    public void Until(Func<bool> condition)
    {
        // At most 200 pumps, 10 simulated seconds, before the assertion fails.
        for (int i = 0; i < 200 && !condition(); i++) Pump();
        Assert.True(condition());
    }

    /// <summary>A little under a second of both sides running.</summary>
    public void Settle()
    {
        for (int i = 0; i < 15; i++) Pump();
    }

    private void Pump()
    {
        _now += 0.05;
        Host.Tick(_now);
        Client.Tick(_now);
        Thread.Sleep(2);
    }

    /// <summary>
    /// Decodes the latest message of the given type. Enumerable.Last throws if none has arrived.
    /// </summary>
    public T Read<T>(MsgType type, Func<PacketReader, T> read) => read(new PacketReader(Received.Last(m => m.Type == type).Body));

    /// <summary>
    /// Undoes all the shared static state. The catalog is put back, then ItemCatalog.Forget makes
    /// it read from the restored list.
    /// </summary>
    public void Dispose()
    {
        EnemySync.OnSessionEnded();
        ItemSync.OnSessionEnded();
        PlayerProxies.Clear();
        ModSession.SetValue(null, null);
        SpawnGunManager.spawnableItems = _catalog;
        ItemCatalog.Forget();
        _hostTransport.Dispose();
        _clientTransport.Dispose();
    }
}

public sealed class SyncTests
{
    /// <summary>
    /// The least an object needs to be grabbed: a collider, a rigidbody and an HVRGrabbable.
    /// </summary>
    private static GameObject Item(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<HVRGrabbable>();
        return go;
    }

    private static T Grabber<T>(string name) where T : HVRGrabberBase => new GameObject(name).AddComponent<T>();

    [Fact]
    public void AClient_CannotStartAMissionOfItsOwn()
    {
        using var pair = new Pair(modIsClient: true);
        var board = new GameObject("MissionBoard").AddComponent<MissionAcceptUI>();
        // The static is cleared so that the assertion sees only this call.
        MissionAcceptUI.acceptedMission = null;

        board.AcceptMission(new MissionData { sceneName = "Farmland" });
        Assert.Null(MissionAcceptUI.acceptedMission);
    }

    [Fact]
    public void TheHostsMissionAndMenuButtons_AreRepeatedOnItsClients()
    {
        using var pair = new Pair(modIsClient: false);
        var missions = new List<MissionInfo>();
        var scenes = new List<string>();
        var restarts = 0;
        pair.Client.MissionReceived += missions.Add;
        pair.Client.SelectSceneReceived += scenes.Add;
        pair.Client.RestartReceived += () => restarts++;
        var board = new GameObject("MissionBoard").AddComponent<MissionAcceptUI>();
        var menu = new GameObject("Menu").AddComponent<MenuUIManager>();
        var complete = new GameObject("MissionComplete").AddComponent<MissionComplete>();

        board.AcceptMission(new MissionData { sceneName = "Farmland", waveLength = 6, enemyType = 2, itemsToUnlock = new[] { "9mmPistol" } });
        menu.RestartScene();
        complete.ContinueMission();
        menu.SelectScene("Farmland");
        complete.ReturnToMainHub();
        // Waits until all four kinds of message have arrived. ContinueMission has no event, so it
        // is looked for among the raw messages.
        pair.Until(() => missions.Count == 1 && restarts == 1 && scenes.Count == 2 && pair.Received.Any(m => m.Type == MsgType.ContinueMission));
        // The scene loads asked for happen now, so none is left for a later test.
        EngineLoop.RunFrame(0.02f);

        Assert.Equal(("Farmland", 6, 2), (missions[0].SceneName, missions[0].WaveLength, missions[0].EnemyType));
        Assert.Equal(new[] { "9mmPistol" }, missions[0].ItemsToUnlock);
        // SelectScene and ReturnToMainHub both reach the client as scene selections, in the order
        // they were called.
        Assert.Equal(new[] { "Farmland", "MainHub" }, scenes);
    }

    [Fact]
    public void OnlyAHandsGrab_SharesAnItem()
    {
        using var pair = new Pair(modIsClient: false);
        var crate = Item("Crate").GetComponent<HVRGrabbable>();

        Assert.True(Grabber<HVRGrabberBase>("Holster").TryGrab(crate));
        // Settle gives any message time to go out before the assertion that none did.
        pair.Settle();
        Assert.Equal(0, ItemSync.SharedCount);
        Assert.Empty(pair.Received);

        Assert.True(Grabber<HVRHandGrabber>("RightHand").TryGrab(crate, true));
        pair.Until(() => pair.Received.Any(m => m.Type == MsgType.ItemSpawn));
        Assert.Equal(1, ItemSync.SharedCount);
        // The key for an object already in the scene ends with "|" and the object's name.
        Assert.EndsWith("|Crate", pair.Read(MsgType.ItemSpawn, r => ItemSpawnMsg.Read(ref r)).Key);
    }

    [Fact]
    public void AClientsSpawnGun_AsksTheHostForEnemies_AndSharesNothingOfItsOwnThen()
    {
        using var pair = new Pair(modIsClient: true);
        var enemy = new GameObject("Handgun");
        enemy.AddComponent<StickHealth>();
        enemy.SetActive(false);
        var pistol = Item("9mmPistol");
        pistol.SetActive(false);
        // A two-entry catalog replaces the game's, and Forget makes the mod read it afresh.
        SpawnGunManager.spawnableItems = new Il2CppSystem.Collections.Generic.List<SpawnableItemInfo>();
        var enemyEntry = new SpawnableItemInfo { spawnableName = "Handgun", spawnableType = SpawnableItemInfo.SpawnableType.Enemy, itemPrefab = enemy };
        var pistolEntry = new SpawnableItemInfo { spawnableName = "Pistol", spawnableType = SpawnableItemInfo.SpawnableType.Weapon, itemPrefab = pistol };
        SpawnGunManager.spawnableItems.Add(enemyEntry);
        SpawnGunManager.spawnableItems.Add(pistolEntry);
        ItemCatalog.Forget();

        var gun = new GameObject("SpawnGun").AddComponent<SpawnGunManager>();
        // Something the gun made earlier, not shared yet, is the newest thing it made.
        var earlier = UnityEngine.Object.Instantiate(pistol);
        earlier.SetActive(true);
        gun.spawnedItems.Add(earlier);
        gun.spawnableTargetPos = new UnityEngine.Vector3(3, 0, 1);
        gun.currentSpawnableItem = enemyEntry;
        gun.SpawnItem();
        pair.Until(() => pair.Received.Any(m => m.Type == MsgType.EnemySpawnRequest));
        pair.Settle();
        // The enemy was only requested, not made here, and the earlier, unshared item was not
        // shared as a side effect.
        Assert.Single(gun.spawnedItems);
        Assert.Equal(0, ItemSync.SharedCount);
        Assert.DoesNotContain(pair.Received, m => m.Type == MsgType.ItemSpawn);
        var request = pair.Read(MsgType.EnemySpawnRequest, r => EnemySpawnRequestMsg.Read(ref r));
        Assert.Equal("Handgun", request.Prefab);
        // The requested position comes from spawnableTargetPos.
        Assert.Equal(3f, request.Position.X);

        gun.currentSpawnableItem = pistolEntry;
        gun.SpawnItem();
        pair.Until(() => pair.Received.Any(m => m.Type == MsgType.ItemSpawn));
        Assert.Equal(2, gun.spawnedItems.Count);
        Assert.Equal(1, ItemSync.SharedCount);
        // The shared key is the prefab's name, "9mmPistol", not the catalog's "Pistol".
        Assert.Equal("9mmPistol", pair.Read(MsgType.ItemSpawn, r => ItemSpawnMsg.Read(ref r)).Key);
    }

    [Fact]
    public void AHostEnemy_GoesAfterTheNearestBody_AndBackToTheHostWhenThatBodyIsHidden()
    {
        using var pair = new Pair(modIsClient: false);
        var hostPelvis = new GameObject("HostPelvis");
        // The host's own body, which enemies target when no nearer body counts.
        PlayerStaticReferences.playerHexaPelvisStatic = hostPelvis;
        var w = pair.Client.Begin(MsgType.EnemySpawnRequest);
        new EnemySpawnRequestMsg { Prefab = "Brawler", Position = new(0, 0, 10) }.Write(w);
        pair.Client.SendToHost(true);
        // The request is sent by hand from the client, as the mod would send it.
        pair.Until(() => EnemySync.HostEnemyHealth().Any());
        var enemy = EnemySync.HostEnemyHealth().Single().transform.root.gameObject;
        var move = enemy.GetComponentInChildren<MovementBasic>();

        // The client stands a metre from the enemy, in the host's scene.
        for (uint i = 1; i <= 3; i++)
            PlayerProxies.Push(new PoseMsg { Owner = pair.Client.LocalId, Sequence = i, Time = i * 0.1f, SceneHash = 5, Pose = new PoseData { PelvisPos = new(0, 1, 9), PelvisRot = System.Numerics.Quaternion.Identity } });
        // Each frame is followed by a proxy update for scene 5, so the client's body stays shown
        // in the host's scene.
        for (int i = 0; i < 3; i++)
        {
            EngineLoop.RunFrame(0.3f);
            PlayerProxies.Update(0.3f, 5);
        }
        Assert.Equal("BMP body of Local2", move.playerPelvisObject.transform.root.name);

        // The client loads another scene: its body is hidden and the enemy comes back for the host.
        EngineLoop.RunFrame(0.3f);
        // Updating for scene 6 while the client's poses say scene 5 hides its body.
        PlayerProxies.Update(0.3f, 6);
        Assert.Same(hostPelvis, move.playerPelvisObject);
        // Destroyed so the enemy does not linger into a later test.
        UnityEngine.Object.Destroy(enemy);
    }

    [Fact]
    public void AClientsHand_OnAHostEnemy_IsCarriedByTheHost_AndLetGo()
    {
        using var pair = new Pair(modIsClient: true);
        var enemy = new GameObject("Grunt");
        enemy.AddComponent<StickHealth>();
        var chest = Item("UpperChest");
        chest.transform.SetParent(enemy.transform);
        chest.transform.localPosition = new UnityEngine.Vector3(0, 1.3f, 0);
        enemy.SetActive(false);
        SpawnGunManager.spawnableItems = new Il2CppSystem.Collections.Generic.List<SpawnableItemInfo>();
        SpawnGunManager.spawnableItems.Add(new SpawnableItemInfo { spawnableType = SpawnableItemInfo.SpawnableType.Enemy, itemPrefab = enemy });
        ItemCatalog.Forget();

        var w = pair.Host.Begin(MsgType.EnemySpawn);
        // The host announces enemy 7 with one grabbable bone, "UpperChest".
        new EnemySpawnMsg { NetId = 7, Template = EnemyTemplate.Prefab, ScenePath = "Grunt", Seed = 5, PrefabKind = 255, Bones = ["UpperChest"] }.Write(w);
        pair.Host.SendToClients(true);
        pair.Until(() => EnemySync.PuppetCount == 1);
        // Finds the grabbable chest on the client's puppet copy of the enemy.
        var part = UnityEngine.Object.FindObjectsOfType<HVRGrabbable>().Single(g => EnemySync.IsPuppet(g.transform.root.gameObject));

        Assert.True(Grabber<HVRGrabberBase>("Holster").TryGrab(part));
        pair.Settle();
        // A holster grab on a puppet sends nothing to the host.
        Assert.Empty(pair.Received);

        var hand = Grabber<HVRHandGrabber>("RightHand");
        hand.transform.position = new UnityEngine.Vector3(0.5f, 1.3f, 0);
        Assert.True(hand.TryGrab(part, true));
        // Exactly one message: the grab itself.
        pair.Until(() => pair.Received.Count == 1);
        var grab = pair.Read(MsgType.EnemyGrab, r => EnemyGrabMsg.Read(ref r));
        Assert.Equal((7, "UpperChest", false, true), (grab.NetId, grab.PartPath, grab.LeftHand, grab.Grabbing));
        // The box around the chest is a metre wide; the hand holds its near face.
        Assert.Equal(0.5f, grab.LocalAnchor.X, 3);

        hand.ForceRelease();
        // Releasing sends a second EnemyGrab, which must say the grab ended.
        pair.Until(() => pair.Received.Count == 2);
        Assert.False(pair.Read(MsgType.EnemyGrab, r => EnemyGrabMsg.Read(ref r)).Grabbing);
    }
}
