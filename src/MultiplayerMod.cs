/*
 * Runs the multiplayer mod inside the game's update loop. Initialisation reads preferences, builds
 * a Session over either a local UDP or a Steam transport, and wires session events to avatars,
 * toasts and the mission, item, enemy and PvP sync helpers. Each frame it waits for the transport
 * to be ready, applies the auto host or join choice once, then handles hotkeys, ticks the session,
 * sends the local pose at the configured rate and updates every remote avatar plus the optional
 * echo copy. Scene loads reset per-scene state and tell the session and helpers the new scene.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BrutalistickMP.Core;
using Il2Cpp;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Math = System.Math;
using Session = BrutalistickMP.Core.Session;

[assembly: MelonInfo(typeof(BrutalistickMP.MultiplayerMod), "BrutalistickMP", BrutalistickMP.MultiplayerMod.Version, "BrutalistickMP")]
[assembly: MelonGame]

namespace BrutalistickMP;

public sealed class MultiplayerMod : MelonMod {
    public const string Version = "0.3.5";

    // Windows virtual-key codes
    private const int VkF7 = 0x76;
    private const int VkF8 = 0x77;
    private const int VkF9 = 0x78;
    private const int VkF10 = 0x79;

    /// <summary>
    /// Set in OnInitializeMelon; the static Toast and PlayerDamageAllowed read preferences and UI
    /// through it, and do nothing or use defaults before it is set.
    /// </summary>
    private static MultiplayerMod _instance;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    private readonly ITransport _transport;
    /// <summary>
    /// Latches true once the transport is usable; until then OnUpdate returns early each frame.
    /// </summary>
    private bool _transportReady;
    /// <summary>
    /// One avatar per peer id; entries are added on join and destroyed on leave.
    /// </summary>
    private readonly Dictionary<ulong, RemoteAvatar> _avatars = new();
    private readonly VrToast _toast = new();
    private readonly DesktopOverlay _overlay = new();

    private MelonPreferences_Entry<bool> _autoHost, _autoJoin, _showOverlay, _playerDamage;
    private MelonPreferences_Entry<int> _maxPlayers, _sendRate;
    private MelonPreferences_Entry<string> _avatarColor;

    /// <summary>
    /// Hash of the current scene name, sent with every pose and passed to avatar updates alongside
    /// incoming poses.
    /// </summary>
    private int _sceneHash;
    /// <summary>
    /// Incremented before each send, so the first pose sent carries sequence 1.
    /// </summary>
    private uint _poseSequence;
    private float _sendTimer;
    /// <summary>
    /// Ensures auto host or join and the dev startup hook run only on the first frame after the
    /// transport is ready.
    /// </summary>
    private bool _startupRoleApplied;

    // Echo test: a copy of you, phased into the past (F10)
    private RemoteAvatar _echo;
    /// <summary>
    /// Point one flat step in front of your head when the echo started, used as the centre the
    /// echo's poses are turned around.
    /// </summary>
    private System.Numerics.Vector3 _echoPivot;
    private float _echoSendTimer;

    internal static string CurrentScene { get; private set; } = "";
    internal static Session Session { get; private set; }

    /// <summary>Whether other players' shots and swings may hurt you.</summary>
    internal static bool PlayerDamageAllowed => _instance?._playerDamage.Value ?? true;

    /// <summary>Seconds since the mod loaded.</summary>
    internal static float Now => (float)Clock.Elapsed.TotalSeconds;

    public MultiplayerMod() {
        // A positive dev slot selects the local UDP transport, presumably so several copies can
        // run on one machine; otherwise Steam is used.
        _transport = DevOptions.LocalSlot > 0
            ? new LocalUdpTransport(DevOptions.LocalSlot)
            : new SteamTransport();
    }

    public override void OnInitializeMelon() {
        _instance = this;

        var config = MelonPreferences.CreateCategory("BrutalistickMP");
        _autoHost = config.CreateEntry("AutoHost", false, description: "Start hosting as soon as the game starts.");
        _autoJoin = config.CreateEntry("AutoJoin", true, description: "Automatically join a Steam friend who is hosting.");
        _maxPlayers = config.CreateEntry("MaxPlayers", 4, description: "Most players allowed in your session when you host (2-8).");
        _sendRate = config.CreateEntry("SendRate", 30, description: "How many times per second your position is sent (10-60).");
        _avatarColor = config.CreateEntry("AvatarColor", "#FF8A1F", description: "Colour of other players' avatars on your screen (hex, e.g. #FF8A1F).");
        _showOverlay = config.CreateEntry("ShowOverlay", true, description: "Show the status panel on the desktop window.");
        _playerDamage = config.CreateEntry("PlayerDamage", true,
            description: "Let other players' guns and melee hurt you.");

        // The overlay starts with the saved setting; F9 later writes the toggled value back to the
        // preference.
        _overlay.Visible = _showOverlay.Value;

        // MaxPlayers is clamped into 2 to 8, so a saved 12 becomes 8 and a saved 1 becomes 2.
        Session = new Session(_transport, new SessionOptions {
            AutoJoin = _autoJoin.Value,
            MaxPlayers = Math.Clamp(_maxPlayers.Value, 2, 8),
        });
        Session.Log += msg => LoggerInstance.Msg(msg);
        Session.RoleChanged += OnRoleChanged;
        Session.PeerJoined += OnPeerJoined;
        Session.PeerLeft += OnPeerLeft;
        // A new client is sent the host's current mission, if any, and the state of every enemy.
        Session.ClientJoined += id => {
            MissionSync.SendCatchUp(id, CurrentScene);
            EnemySync.SendAllTo(id);
        };
        Session.GameMessage += OnGameMessage;
        Session.JoinFailed += reason => Toast($"Couldn't join: {reason}");
        Session.Disconnected += reason => Toast($"Disconnected: {reason}");
        Session.PoseReceived += OnPose;
        Session.HostSceneReceived += MissionSync.OnHostScene;
        Session.MissionReceived += MissionSync.ApplyMission;
        Session.SelectSceneReceived += MissionSync.ApplySelectScene;
        Session.RestartReceived += MissionSync.ApplyRestart;

        LoggerInstance.Msg("Loaded. F7 = host, F8 = join/leave, F9 = toggle panel, F10 = echo test. Settings: UserData/MelonPreferences.cfg [BrutalistickMP]");
        if (DevOptions.LocalSlot > 0)
            LoggerInstance.Msg($"Dev: local UDP transport, slot {DevOptions.LocalSlot}");
        if (DevAutoTest.Enabled)
            LoggerInstance.Msg($"Dev: autotest '{DevOptions.AutoTest}'");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName) {
        LoggerInstance.Msg($"Scene loaded: {sceneName}");
        // Scene name and hash are updated before the helpers are notified, since the sync code and
        // pose sending read them.
        CurrentScene = sceneName;
        _sceneHash = SceneHash.Of(sceneName);
        PlayerRig.Reset();
        Session?.SetCurrentScene(sceneName);
        // Only the host announces its scene; clients use it through MissionSync.OnHostScene to see
        // where the host is.
        if (Session?.Role == Role.Host) Session.BroadcastHostScene(sceneName);
        MissionSync.OnSceneReady();
        ItemSync.OnSceneLoaded();
        EnemySync.OnSceneLoaded();
        PlayerProxies.OnSceneLoaded();
        DevAutoTest.OnScene(sceneName);
        DevProbe.OnScene(sceneName);
    }

    /// <summary>
    /// Messages are dispatched in order: continue, then PvP hits, then item types; anything left
    /// goes to enemy sync.
    /// </summary>
    private static void OnGameMessage(ulong from, MsgType type, ref PacketReader body) {
        if (type == MsgType.ContinueMission) {
            // Clients act on a continue message; a host receiving one ignores it.
            if (Session?.Role == Role.Client) MissionSync.ApplyContinue();
            return;
        }
        if (type == MsgType.PvpHit) { PvpSync.OnMessage(from, ref body); return; }
        if (ItemSync.Handles(type)) { ItemSync.OnMessage(from, type, ref body); return; }
        EnemySync.OnMessage(from, type, ref body);
    }

    public override void OnUpdate() {
        if (Session == null) return;

        if (!_transportReady) {
            // Only the Steam transport needs initialising; TryInit is retried every frame until it
            // succeeds, and any other transport is ready at once.
            _transportReady = _transport is not SteamTransport steam || steam.TryInit();
            if (!_transportReady) return;
        }
        if (!_startupRoleApplied) {
            _startupRoleApplied = true;
            LoggerInstance.Msg($"Steam ready: {_transport.LocalName} ({_transport.LocalId})");
            // Auto host wins over auto join when both are enabled.
            if (_autoHost.Value) Session.StartHosting();
            else if (_autoJoin.Value) Session.StartLooking();
            DevAutoTest.OnSteamReady(Session);
        }

        // The session ticks before the pose is sent, and avatars update after both, so each frame
        // works with this frame's messages.
        HandleKeys();
        Session.Tick(Clock.Elapsed.TotalSeconds);
        SendPose();
        DevAutoTest.Update(Session);
        DevProbe.Update();

        // Unscaled time keeps sync and interpolation running at real speed when the game changes
        // its time scale.
        float dt = Time.unscaledDeltaTime;
        EnemySync.Update(dt);
        ItemSync.Update(dt);
        PlayerProxies.Update(dt, _sceneHash);
        var head = PlayerRig.Head;
        foreach (var avatar in _avatars.Values) avatar.Update(dt, _sceneHash, head);
        UpdateEcho(dt, head);
        _toast.Update();
    }

    public override void OnGUI() => _overlay.Draw(Session, _transportReady, _echo != null);

    public override void OnApplicationQuit() => Session?.Stop();

    // ---- keys --------------------------------------------------------------

    private void HandleKeys() {
        if (Keys.Pressed(VkF7)) {
            // F7 toggles hosting: it stops a session this player is hosting and otherwise starts
            // hosting.
            if (Session.Role == Role.Host) StopSession();
            else Session.StartHosting();
        }
        if (Keys.Pressed(VkF8)) {
            // While in any session state F8 leaves it; otherwise it joins the first compatible
            // host already found, or starts searching if there is none.
            if (Session.Role is Role.Host or Role.Client or Role.Joining) StopSession();
            else {
                var host = Session.AvailableHosts.FirstOrDefault(h => h.Compatible);
                if (host != null) Session.Join(host.Id);
                else Session.StartLooking();
            }
        }
        if (Keys.Pressed(VkF9)) {
            _overlay.Visible = !_overlay.Visible;
            _showOverlay.Value = _overlay.Visible;
        }
        if (Keys.Pressed(VkF10)) ToggleEcho();
    }

    private void StopSession() {
        // Mission state is cleared here as well as on role change, so no stale mission is resent
        // after hosting again.
        Session.Stop();
        MissionSync.Clear();
        Toast("Left multiplayer. F7 to host, F8 to join.");
    }

    // ---- session callbacks -------------------------------------------------

    private void OnRoleChanged(Role role) {
        switch (role) {
            case Role.Host: Toast("Hosting. Friends in BRUTALISTICK VR can join you."); break;
            case Role.Looking: LoggerInstance.Msg("Looking for a friend who's hosting"); break;
            case Role.Client: Toast($"Joined {_transport.GetName(Session.HostId)}'s game"); break;
        }
        // Only the host keeps a mission record; any other role drops it.
        if (role != Role.Host) MissionSync.Clear();
        EnemySync.OnSessionEnded();
        ItemSync.OnSessionEnded();
        // Enemy and item sync were just reset, so a new client asks again for the current enemy
        // state.
        if (role == Role.Client) EnemySync.OnSceneLoaded(); // late joiners: ask for the wave
    }

    private void OnPeerJoined(PeerState peer) {
        // A duplicate join for a known id is ignored. If avatar creation throws, the peer simply
        // has no avatar, but its poses still reach PlayerProxies.
        if (_avatars.ContainsKey(peer.Id)) return;
        try { _avatars[peer.Id] = new RemoteAvatar(peer.Name, AvatarColor(), peer.Id); }
        catch (System.Exception e) { LoggerInstance.Error($"Couldn't create avatar for {peer.Name}: {e}"); }
        if (Session.Role == Role.Host) Toast($"{peer.Name} joined");
    }

    private void OnPeerLeft(PeerState peer, string reason) {
        if (_avatars.Remove(peer.Id, out var avatar)) avatar.Destroy();
        PlayerProxies.Remove(peer.Id);
        ItemSync.OnPeerLeft(peer.Id);
        EnemySync.OnPeerLeft(peer.Id);
        // The host announces every departure; a client shows a toast only when the reason is
        // exactly "left".
        if (Session.Role == Role.Host || reason == "left")
            Toast($"{peer.Name} {(reason == "left" ? "left" : reason)}");
    }

    private void OnPose(PoseMsg msg) {
        // Poses for ids without an avatar, including a failed one, are skipped here but still
        // pushed to PlayerProxies.
        if (_avatars.TryGetValue(msg.Owner, out var avatar)) avatar.Push(msg);
        PlayerProxies.Push(msg);
    }

    // ---- sending -----------------------------------------------------------

    private void SendPose() {
        if (!Session.IsConnected) return;
        _sendTimer += Time.unscaledDeltaTime;
        // SendRate is clamped into 10 to 60, so 30 gives an interval of about 0.033 s.
        float interval = 1f / Math.Clamp(_sendRate.Value, 10, 60);
        if (_sendTimer < interval) return;
        // Leftover time is carried over but capped at one interval: with a 0.033 s interval, a 0.1
        // s frame leaves 0.033, not 0.067, so a slow frame causes no burst of sends.
        _sendTimer = Math.Min(_sendTimer - interval, interval);

        // With no rig to capture, the timer has already been consumed and nothing is sent this
        // interval.
        if (!PlayerRig.TryCapture(out var pose)) return;
        if (DevAutoTest.Enabled) DevAutoTest.AdjustPose(ref pose);
        Session.SendPose(++_poseSequence, Now, _sceneHash, pose);
    }

    // ---- echo test (F10) ---------------------------------------------------
    //
    // Spawns a copy of you that mirrors your movement, slightly delayed (see
    // PoseMath.TurnAround). It's a dev check that the pipeline works end to end.

    private void ToggleEcho() {
        if (_echo != null) {
            _echo.Destroy();
            _echo = null;
            Toast("Echo test off");
            return;
        }
        // A pose is needed to place the echo, so it can only start where the rig can be captured.
        if (!PlayerRig.TryCapture(out var pose)) {
            Toast("Echo test needs you to be in a level");
            return;
        }
        // EchoOwner is the echo's own id and is never added to _avatars.
        try { _echo = new RemoteAvatar("Echo (you)", AvatarColor(), PvpSync.EchoOwner); }
        catch (System.Exception e) { LoggerInstance.Error($"Couldn't create echo avatar: {e}"); Toast("Echo test failed (see log)"); return; }

        // line it up in front of the current yaw so it still gets turned around to face you
        _echoPivot = pose.HeadPos + PoseMath.FlatForward(pose.HeadRot);
        Toast("Echo test on: your copy should copy you, slightly delayed.\nShooting or hitting it hurts you, like hitting a friend would.");
    }

    private void UpdateEcho(float dt, Transform viewer) {
        if (_echo == null) return;

        _echoSendTimer += dt;
        // Unlike SendPose, the timer resets to zero rather than carrying leftover time, and it
        // keeps growing while capture fails.
        if (_echoSendTimer >= 1f / Math.Clamp(_sendRate.Value, 10, 60) && PlayerRig.TryCapture(out var pose)) {
            _echoSendTimer = 0;
            // The pose is pushed straight into the avatar rather than sent over the network,
            // turned around the pivot so the copy faces you.
            _echo.Push(new PoseMsg { Time = Now, SceneHash = _sceneHash,
                                     Pose = PoseMath.TurnAround(pose, _echoPivot) });
        }
        // The echo is updated every frame even when no new pose was pushed.
        _echo.Update(dt, _sceneHash, viewer);
    }

    // ---- helpers -----------------------------------------------------------

    private Color AvatarColor() =>
        MathUtil.TryParseColor(_avatarColor.Value, out var color) ? color : new Color(1f, 0.54f, 0.12f);

    /// <summary>
    /// Does nothing before initialisation has set _instance.
    /// </summary>
    internal static void Toast(string message) => _instance?._toast.Show(message);
}
