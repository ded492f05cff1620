/*
 * Drives an unattended multiplayer test from per-frame calls to Update, using static timestamps
 * taken from Time.unscaledTime, where -1 means a timer is idle. OnScene arms the menu and level
 * timers on scene loads. On the host path, a running menu timer leads to the hub and then to the
 * test mission. A running level timer starts the wave spawners and arms the pistol routine in
 * HostItemTest. On the client path, ClientShoot fires every five seconds, ClientItemTest makes one
 * pickup attempt, and ClientExtraTests steps through a schedule measured from _levelAt. Both paths
 * share CountSlicePieces, which logs a count once a scheduled deadline passes.
 */
using System;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using BrutalistickMP.Core;

namespace BrutalistickMP;

/// <summary>
/// For testing without a headset. Start the game with <c>--bmp-autotest=host</c> (or <c>solo</c>)
/// and it runs the test unattended: starts hosting, joins the test mission, starts the wave,
/// then grabs, fires and drops a pistol and cuts an enemy.
/// <c>--bmp-autotest=client...</c> instead shoots the host's enemies in the head, picks up an
/// item, shoots the host's body, asks for an enemy spawn and grabs an enemy.
/// </summary>
internal static class DevAutoTest
{
    /// <summary>
    /// This is true for any --bmp-autotest value, including the client ones, so host-only branches
    /// also check IsHost.
    /// </summary>
    public static bool Enabled => DevOptions.AutoTest.Length > 0;
    private static bool IsHost => DevOptions.AutoTest is "host" or "solo";

    /// <summary>
    /// A new MissionInfo is built on each access; OnScene and Update compare its SceneName to
    /// detect the test level.
    /// </summary>
    public static MissionInfo TestMission => new()
    {
        SceneName    = "Farmland",
        WaveLength   = 6,
        EnemyType    = DevOptions.EnemyType,
        WaveType     = 0,
        WaveDifficulty = 1,
    };

    public static void OnSteamReady(Session session)
    {
        if (IsHost) session.StartHosting();
    }

    /// <summary>
    /// Latches so that StartAsHost runs at most once.
    /// </summary>
    private static bool _missionStarted;
    private static float _menuSince = -1f;
    private static float _levelSince = -1f;
    private static float _nextShot;
    /// <summary>
    /// While this is -1, HostItemTest does nothing; otherwise it holds the time at which the next
    /// step of the pistol routine runs.
    /// </summary>
    private static float _itemStepAt = -1f;
    private static int _itemStep;
    private static HVRGunBase? _testGun;
    private static bool _clientGrabbed;
    private static bool _pvpDone;
    private static bool _spawnDone;
    private static bool _sliceDone;
    private static bool _grabDone;
    private static bool _releaseDone;
    /// <summary>
    /// Set on the first frame in the test scene and not cleared afterwards, unlike _levelSince,
    /// which OnScene resets on every scene load.
    /// </summary>
    private static float _levelAt = -1f;
    private static HVRHandGrabber? _grabHand;
    private static float _sliceCountAt = -1f;
    private static bool _clientSliceCounted;

    public static void OnScene(string scene)
    {
        // Loading the menu or the hub restarts the wait, and any other scene disarms it; going
        // from the main menu to the hub therefore starts a fresh 8-second wait.
        _menuSince = scene is "MainMenuScene" or "MainHub" ? Time.unscaledTime : -1f;
        _levelSince = scene == TestMission.SceneName ? Time.unscaledTime : -1f;
    }

    /// <summary>
    /// Client bait test: move the whole pose next to the head of the first living puppet enemy.
    /// </summary>
    public static void AdjustPose(ref PoseData pose)
    {
        // Only the "client-bait" mode moves the pose; other modes return it unchanged.
        if (DevOptions.AutoTest != "client-bait") return;
        foreach (var health in UnityEngine.Object.FindObjectsOfType<StickHealth>())
        {
            var root = health.transform.root.gameObject;
            if (!EnemySync.IsPuppet(root) || health.isDead) continue;
            ColliderBridge? head = null;
            foreach (var bridge in root.GetComponentsInChildren<ColliderBridge>())
                if (bridge.damageRegion == "head") head = bridge;
            if (head == null) continue;
            // The offset moves the pelvis to the head plus (1.2, -0.6, 0), and every part gets the
            // same offset so the pose keeps its shape. For a head at (5,2,0) and a pelvis at
            // (0,1,0), delta is (6.2,0.4,0) and the pelvis lands at (6.2,1.4,0).
            var delta = MathUtil.ToN(head.transform.position) + new System.Numerics.Vector3(1.2f, -0.6f, 0f) - pose.PelvisPos;
            pose.HeadPos += delta; pose.ChestPos += delta; pose.PelvisPos += delta;
            pose.LeftHandPos += delta; pose.RightHandPos += delta; pose.FeetPos += delta;
            // Only the first qualifying enemy is used.
            return;
        }
    }

    private static void ClientShoot(Session session)
    {
        if (session.Role != Role.Client || Time.unscaledTime < _nextShot) return;
        // The timer advances before any target is searched for, so a frame with no living puppet
        // still costs a full 5-second wait.
        _nextShot = Time.unscaledTime + 5f;
        foreach (var health in UnityEngine.Object.FindObjectsOfType<StickHealth>())
        {
            var root = health.transform.root.gameObject;
            if (!EnemySync.IsPuppet(root) || health.isDead) continue;
            ColliderBridge? head = null;
            foreach (var bridge in root.GetComponentsInChildren<ColliderBridge>())
                if (bridge.damageRegion == "head") head = bridge;
            if (head == null) continue;
            var t = head.transform;
            MelonLogger.Msg($"[autotest] shooting '{root.name}' in the head at {t.position}");
            BulletForce.Current = 20f;
            // Hits the head collider at its own position, travelling along its forward direction.
            head.HitByBullet(40f, "9mm", t.position, t.forward, -t.forward, 0.5f);
            return;
        }
    }

    /// <summary>The local player's right hand grabber.</summary>
    private static HVRHandGrabber? RightHand()
    {
        // Returns the first active right-hand grabber, or null when none is active.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>())
            if (!g.IsLeftHand && g.isActiveAndEnabled) return g;
        return null;
    }

    /// <summary>Host test: grab a pistol from the weapon wall, fire it a few times, then drop it.</summary>
    private static void HostItemTest(Session session)
    {
        if (_itemStepAt < 0f || Time.unscaledTime < _itemStepAt) return;
        var hand = RightHand();
        // Without a hand the routine stays armed and retries on the next frame.
        if (hand == null) return;
        switch (_itemStep)
        {
            case 0:
                // If several guns match, the last one found is used.
                foreach (var gun in UnityEngine.Object.FindObjectsOfType<HVRGunBase>())
                    if (gun.name.StartsWith("9mmPistol")) _testGun = gun;
                var grabbable = _testGun != null ? _testGun.GetComponentInParent<HVRGrabbable>() : null;
                // With no pistol, the whole routine is disarmed instead of being retried.
                if (grabbable == null) { MelonLogger.Msg("[autotest] no pistol on the weapon wall"); _itemStepAt = -1f; return; }
                bool grabbed = hand.TryGrab(grabbable, true);
                MelonLogger.Msg($"[autotest] grabbing '{grabbable.name}': {grabbed}, holding {(hand.GrabbedTarget != null ? hand.GrabbedTarget.name : "nothing")}");
                _itemStep = 1;
                _itemStepAt = Time.unscaledTime + 3f;
                break;
            case 1:
            case 2:
            case 3:
            case 4:
                // Steps 1 to 4 each fire once, 2 seconds apart. A grab at time T gives shots at
                // T+3, T+5, T+7 and T+9, then the drop at T+11.
                _itemStep++;
                _itemStepAt = Time.unscaledTime + 2f;
                // Firing does not depend on whether the grab succeeded.
                if (_testGun != null)
                {
                    var origin = _testGun.BulletOrigin != null ? _testGun.BulletOrigin : _testGun.transform;
                    MelonLogger.Msg("[autotest] firing the pistol");
                    _testGun.FireBullet(origin.forward, -1);
                }
                break;
            case 5:
                MelonLogger.Msg("[autotest] dropping the pistol");
                hand.ForceRelease();
                // Disarmed until Update arms it again on a later entry into the level.
                _itemStepAt = -1f;
                break;
        }
    }

    /// <summary>Client test: pick up our copy of the first grabbable the host spawned.</summary>
    private static void ClientItemTest()
    {
        if (_clientGrabbed) return;
        var copy = ItemSync.FirstGrabbableCopy();
        var hand = RightHand();
        if (copy == null || hand == null) return;
        // The flag is set before TryGrab, so a failed grab is not retried.
        _clientGrabbed = true;
        bool grabbed = hand.TryGrab(copy, true);
        MelonLogger.Msg($"[autotest] picking up our copy of '{copy.name}': {grabbed}");
    }

    /// <summary>
    /// Second round of client-side tests, timed from entering the level: PvP on a host body,
    /// asking the host to spawn an enemy, and holding one of the host's enemies.
    /// </summary>
    private static void ClientExtraTests(Session session)
    {
        if (session.Role != Role.Client || _levelAt < 0f) return;
        // Runs every frame but returns at once until a count is scheduled and due.
        CountSlicePieces();
        float t = Time.unscaledTime - _levelAt;
        // The first slice that EnemySync reports schedules a single count 3 seconds later.
        if (_sliceCountAt < 0f && !_clientSliceCounted && EnemySync.SeenSlice)
        {
            _clientSliceCounted = true;
            _sliceCountAt = Time.unscaledTime + 3f;
        }

        // PvP: shoot a host body.
        if (!_pvpDone && t > 12f)
        {
            // The later steps start at 12, 16, 22 and 30 seconds after entering the level.
            var chest = PvpSync.AnyChest();
            var head = PlayerRig.Head;
            if (chest != null && head is not null)
            {
                // The flag is set only once both a chest and a head exist; until then the attempt
                // repeats every frame.
                _pvpDone = true;
                var eye = MathUtil.ToN(head.position) + new System.Numerics.Vector3(0f, 0.3f, 0f);
                var target = MathUtil.ToN(chest.Value);
                var dir = target - eye;
                // The shot starts 0.6 units short of the chest on the line from the eye. With the
                // eye at (0,2,0) and the chest at (0,2,3), dir is (0,0,3) and the start point is
                // (0,2,2.4).
                bool hit = PvpSync.Shoot(MathUtil.ToU(target - System.Numerics.Vector3.Normalize(dir) * 0.6f), MathUtil.ToU(dir), 30f);
                MelonLogger.Msg($"[autotest] shooting the host's body: {(hit ? "hit" : "missed")}");
            }
        }

        // Ask the host to put a 'Handgun' enemy in front of us.
        if (!_spawnDone && t > 16f && PlayerRig.Head is not null)
        {
            _spawnDone = true;
            var pos = MathUtil.ToN(PlayerRig.Head.position) + new System.Numerics.Vector3(3f, -1.5f, 0f);
            // Begin opens the message, Write fills it, and SendToHost sends it, so these calls
            // must stay in this order.
            var w = session.Begin(MsgType.EnemySpawnRequest);
            new EnemySpawnRequestMsg { Prefab = "Handgun", Position = pos, Yaw = 90f }.Write(w);
            session.SendToHost(true);
            MelonLogger.Msg("[autotest] asking the host to spawn a 'Handgun' enemy");
        }

        // Grab one of the host's enemies, then let go.
        if (!_grabDone && t > 22f)
        {
            foreach (var health in UnityEngine.Object.FindObjectsOfType<StickHealth>())
            {
                var root = health.transform.root.gameObject;
                if (!EnemySync.IsPuppet(root) || health.isDead) continue;
                HVRGrabbable? part = null;
                foreach (var g in root.GetComponentsInChildren<HVRGrabbable>())
                    if (g.name == "UpperChest" || g.name == "Head") part = g;
                _grabHand = RightHand();
                // An enemy lacking a part, or a missing hand, moves on to the next enemy; when
                // none qualifies, _grabDone stays false and the search repeats on the next frame.
                if (part == null || _grabHand == null) continue;
                _grabDone = true;
                bool grabbed = _grabHand.TryGrab(part, true);
                MelonLogger.Msg($"[autotest] grabbing host enemy '{root.name}' by '{part.name}': {grabbed}");
                break;
            }
        }
        // The release happens only after a grab was made, using the hand stored at that time.
        if (_grabDone && !_releaseDone && t > 30f)
        {
            _releaseDone = true;
            _grabHand?.ForceRelease();
            MelonLogger.Msg("[autotest] letting go of the enemy");
        }
    }

    /// <summary>Counts the moving "Elbow" pieces in the level once the wait after a slice is over.</summary>
    private static void CountSlicePieces()
    {
        if (_sliceCountAt < 0f || Time.unscaledTime < _sliceCountAt) return;
        // The deadline is cleared first so that each schedule produces exactly one log line.
        _sliceCountAt = -1f;
        int count = 0;
        foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            if (!rb.isKinematic && rb.name.Contains("Elbow")) count++;
        MelonLogger.Msg($"[autotest] moving 'Elbow' pieces in the level after the slice: {count}");
    }

    /// <summary>
    /// Host test: cut the first host enemy at its right elbow with its own slice script,
    /// then count the pieces.
    /// </summary>
    private static void HostExtraTests(Session session)
    {
        // The count check comes before the role and done checks, so a count scheduled by the slice
        // still gets logged after _sliceDone is set.
        CountSlicePieces();
        if (session.Role != Role.Host || _levelAt < 0f || _sliceDone) return;
        if (Time.unscaledTime - _levelAt < 20f) return;
        foreach (var sliceable in UnityEngine.Object.FindObjectsOfType<Il2Cpp.SliceOnInputCustom>())
        {
            var root = sliceable.transform.root.gameObject;
            // Only the right elbow of a host-owned enemy that can currently be sliced qualifies.
            if (!EnemySync.IsHostEnemy(root) || sliceable.name != "Elbow_R") continue;
            if (!sliceable.canSlice) continue;
            // Set before the attempt, so a slice that throws is not retried.
            _sliceDone = true;
            var hit = sliceable.transform;
            // The transform count taken before the slice is logged for comparison with the later
            // Elbow count.
            int before = root.GetComponentsInChildren<Transform>().Length;
            MelonLogger.Msg($"[autotest] slicing '{root.name}' through '{hit.name}'");
            try
            {
                // The cutting plane passes through the elbow, with the elbow's up direction as its
                // normal.
                sliceable.InitiateSlicing(new UnityEngine.Plane(hit.up, hit.position),
                    hit.position, Vector3.zero, EnemySync.SliceDummy,
                    new Il2CppReferenceArray<Collider>(0), null, 0.3f, null);
            }
            catch (Exception e) { MelonLogger.Msg("[autotest] slicing failed: " + e.Message); }
            MelonLogger.Msg($"[autotest] '{root.name}' had {before} parts");
            // The count is scheduled even when slicing threw an exception.
            _sliceCountAt = Time.unscaledTime + 3f;
            break;
        }
    }

    public static void Update(Session session)
    {
        // Latches the first frame on which the current scene is the test scene.
        if (_levelAt < 0f && MultiplayerMod.CurrentScene == TestMission.SceneName)
            _levelAt = Time.unscaledTime;
        if (DevOptions.AutoTest.StartsWith("client"))
        { ClientShoot(session); ClientItemTest(); ClientExtraTests(session); }
        if (IsHost)
        { HostItemTest(session); HostExtraTests(session); }
        if (Enabled && IsHost && _levelSince >= 0f && Time.unscaledTime - _levelSince > 6f)
        {
            // Cleared before starting the spawners, so this block runs once for each entry into
            // the level.
            _levelSince = -1f;
            // Start the wave spawners ourselves.
            foreach (var spawner in UnityEngine.Object.FindObjectsOfType<Il2Cpp.EnemyWaveSpawner>())
            {
                MelonLogger.Msg("[autotest] starting the wave");
                // Every spawner found is activated.
                spawner.spawnerActive = true;
            }
            _itemStep = 0;
            // Arms HostItemTest to start at step 0 four seconds later.
            _itemStepAt = Time.unscaledTime + 4f;
        }
        if (!Enabled || !IsHost || _missionStarted || _menuSince < 0f) return;
        // The host waits for at least one peer, unless the mode is solo.
        bool serverOk = DevOptions.AutoTest == "solo" || session.Peers.Count > 0;
        if (!serverOk || Time.unscaledTime - _menuSince < 8f) return;
        // Disarmed here; OnScene arms it again when the hub loads, so the hub gets its own
        // 8-second wait before the mission starts.
        _menuSince = -1f;
        if (MultiplayerMod.CurrentScene != "MainHub")
        {
            // Go to the hub first; the mission is started from there.
            MelonLogger.Msg("[autotest] going to the hub");
            var menus = UnityEngine.Object.FindObjectsOfType<Il2Cpp.MenuUIManager>(true);
            // The true argument includes inactive objects. With no manager found, nothing happens,
            // and the menu timer is already cleared.
            if (menus.Length > 0) menus[0].SelectScene("MainHub");
            return;
        }
        // Latched before StartAsHost so the mission cannot be started twice.
        _missionStarted = true;
        MelonLogger.Msg("[autotest] starting test mission");
        MissionSync.StartAsHost(TestMission);
    }
}
