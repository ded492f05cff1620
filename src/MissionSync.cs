/*
 * Keeps mission flow in step between host and clients. Harmony prefixes on the mission board and
 * the menu send local accept, scene-select and restart calls here. On the host these are broadcast
 * through the session; on a client, accepting a mission or continuing is refused with a toast.
 * Messages from the host come back through the Apply methods, which replay the same game calls
 * inside Run so the prefixes see _applying and let them through without sending anything again. A
 * mission that arrives while no board is present waits in _pending until OnSceneReady runs after
 * the next scene load.
 */
using BrutalistickMP.Core;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Session = BrutalistickMP.Core.Session;

namespace BrutalistickMP;

internal static class MissionSync {
    /// <summary>
    /// True only while Run executes a replayed call, so the patched game methods it triggers are
    /// not treated as local actions.
    /// </summary>
    private static bool _applying;
    /// <summary>
    /// A host mission received while no mission board was present; it is retried on the next scene
    /// load and cleared by any newer scene or mission message.
    /// </summary>
    private static MissionInfo _pending;

    /// <summary>
    /// Host-side record of the mission in progress, resent to clients that join later and cleared
    /// on scene changes, hub returns and leaving the session.
    /// </summary>
    public static MissionInfo CurrentMission { get; private set; }
    public static string HostScene { get; private set; } = "";
    private static Session Session => MultiplayerMod.Session;

    // ---- host side: watch local actions ----------------------------------

    public static bool OnLocalAcceptMission(MissionData missionData) {
        // The result is the Harmony prefix result: false stops the game's AcceptMission from
        // running. With no session, or while a host action is being replayed, the game call always
        // proceeds.
        if (_applying || MultiplayerMod.Session == null) return true;
        switch (Session.Role) {
            case Role.Client:
                MultiplayerMod.Toast("Only the host can start missions.\nPress F8 to leave the session.");
                return false;
            case Role.Host:
                if (missionData != null) {
                    CurrentMission = ToInfo(missionData);
                    Session.BroadcastMission(CurrentMission);
                    MelonLogger.Msg($"Host started mission on {CurrentMission.SceneName}");
                }
                return true;
            default:
                return true;
        }
    }

    public static void OnLocalSelectScene(string sceneName) {
        if (_applying || Session?.Role != Role.Host) return;
        CurrentMission = null; // a new scene means a new mission context
        Session.BroadcastSelectScene(sceneName);
    }

    public static void OnLocalRestart() {
        if (_applying || Session?.Role != Role.Host) return;
        Session.BroadcastRestart();
    }

    // ---- continue after a win / loss ---------------------------------------

    public static bool OnLocalContinue() {
        // Same prefix contract as OnLocalAcceptMission: a client's own continue is blocked, and
        // the host also tells every client to continue before its own call runs.
        if (_applying || MultiplayerMod.Session == null) return true;
        if (Session.Role == Role.Client) {
            MultiplayerMod.Toast("The host decides whether to continue."); return false;
        }
        if (Session.Role == Role.Host) {
            Session.Begin(MsgType.ContinueMission); Session.SendToClients(reliable: true);
        }
        return true;
    }

    public static void ApplyContinue() {
        // Runs on clients when the ContinueMission message arrives; nothing happens if no
        // MissionComplete object exists.
        var complete = FindAny<MissionComplete>();
        if (complete != null)
            Run(() => complete.ContinueMission(), "continue the mission with the host");
    }

    public static void OnLocalReturnToHub() {
        if (_applying || Session?.Role != Role.Host) return;
        CurrentMission = null;
        Session.BroadcastSelectScene("MainHub");
    }

    public static void SendCatchUp(ulong clientId, string currentScene) {
        // A late joiner only receives the mission if the host is still in that mission's scene, so
        // a stale mission is never sent after the host has moved on.
        if (CurrentMission != null && CurrentMission.SceneName == currentScene)
            Session.BroadcastMission(CurrentMission, clientId);
    }

    /// <summary>The host started a mission. If there's a mission board here, start it
    /// locally; otherwise remember it until we reach the board.</summary>
    public static void ApplyMission(MissionInfo info) {
        // Any older pending mission is dropped first, so only the newest host mission is ever
        // retried.
        _pending = null;

        // Skips the board entirely if this client already has the mission's scene loaded, to avoid
        // reloading it.
        if (info.SceneName == MultiplayerMod.CurrentScene) {
            MelonLogger.Msg($"Already on {info.SceneName}, not reloading");
            return;
        }

        var board = FindAny<MissionAcceptUI>();
        if (board == null) {
            _pending = info;
            MultiplayerMod.Toast($"Host started a mission on {info.SceneName}.\nGo back to the menu to follow them.");
            return;
        }

        var data = ToData(info);
        MultiplayerMod.Toast($"Following host to {info.SceneName}...");
        // Run sets _applying, so the AcceptMission prefix lets this call through even though the
        // role is Client.
        Run(() => board.AcceptMission(data), "start the host's mission");
    }

    public static void StartAsHost(MissionInfo info) {
        var board = FindAny<MissionAcceptUI>();
        if (board == null) { MelonLogger.Warning("No mission board in this scene"); return; }
        // Called outside Run, so the prefix sees a local accept and, on the host, records and
        // broadcasts the mission.
        board.AcceptMission(ToData(info));
    }

    /// <summary>
    /// Rebuilds game mission data from the network form; WaveType travels as an int and is cast
    /// back to the game's enum.
    /// </summary>
    private static MissionData ToData(MissionInfo info) {
        var data = ScriptableObject.CreateInstance<MissionData>();
        data.sceneName = info.SceneName;
        data.waveLength = info.WaveLength;
        data.breachEnemyCount = info.BreachEnemyCount;
        data.enemyType = info.EnemyType;
        data.waveType = (EnemyWaveSpawner.WaveType)info.WaveType;
        data.waveReward = info.WaveReward;
        data.waveDifficulty = info.WaveDifficulty;
        data.itemsToUnlock = new Il2CppStringArray(info.ItemsToUnlock);
        data.optionalObjective = info.OptionalObjective;
        data.optionalObjectiveCount = info.OptionalObjectiveCount;
        data.optionalObjectiveReward = info.OptionalObjectiveReward;
        return data;
    }

    public static void ApplySelectScene(string sceneName) {
        // A scene change from the host supersedes any mission still waiting to be started.
        _pending = null;
        var menu = FindAny<MenuUIManager>();
        if (menu == null) {
            MelonLogger.Warning($"Host switched to {sceneName} but there's no menu to follow with");
            return;
        }
        Run(() => menu.SelectScene(sceneName), "follow the host's scene change");
    }

    public static void ApplyRestart() {
        var menu = FindAny<MenuUIManager>();
        if (menu != null) Run(() => menu.RestartScene(), "restart with the host");
    }

    public static void OnHostScene(string hostScene) {
        // A null scene name is stored as empty, and no toast is shown when it is empty or matches
        // the local scene.
        HostScene = hostScene ?? "";
        if (!string.IsNullOrEmpty(hostScene) && hostScene != MultiplayerMod.CurrentScene)
            MultiplayerMod.Toast($"Host is on {hostScene}");
    }

    /// <summary>Called when a new scene has finished loading.</summary>
    public static void OnSceneReady() {
        // Only clients retry; ApplyMission either starts the mission now or stores it again if
        // this scene still has no board.
        if (_pending != null && Session?.Role == Role.Client) ApplyMission(_pending);
    }

    public static void Clear() { _pending = null; CurrentMission = null; }

    /// <summary>
    /// _applying is reset in finally, so an exception in the game call cannot leave later local
    /// actions unsynced. Failures are logged and shown as a toast rather than thrown.
    /// </summary>
    private static void Run(System.Action action, string what) {
        _applying = true;
        try { action(); }
        catch (System.Exception e) {
            MelonLogger.Error($"Couldn't {what}: {e}");
            MultiplayerMod.Toast($"Couldn't {what} (see MelonLoader log)");
        }
        finally { _applying = false; }
    }

    private static T FindAny<T>() where T : UnityEngine.Object {
        // Passing true includes inactive objects, so a board or menu that is hidden at the moment
        // is still found; the first match is used.
        var all = UnityEngine.Object.FindObjectsOfType<T>(true);
        return all.Length > 0 ? all[0] : null;
    }

    /// <summary>
    /// Null strings become empty and a null unlock list becomes an empty array, so the message
    /// always carries non-null values.
    /// </summary>
    private static MissionInfo ToInfo(MissionData d) => new() {
        SceneName = d.sceneName ?? "",
        WaveLength = d.waveLength,
        BreachEnemyCount = d.breachEnemyCount,
        EnemyType = d.enemyType,
        WaveType = (int)d.waveType,
        WaveReward = d.waveReward,
        WaveDifficulty = d.waveDifficulty,
        ItemsToUnlock = d.itemsToUnlock == null ? [] : [.. d.itemsToUnlock],
        OptionalObjective = d.optionalObjective ?? "",
        OptionalObjectiveCount = d.optionalObjectiveCount,
        OptionalObjectiveReward = d.optionalObjectiveReward,
    };
}

/// <summary>
/// The only prefix here whose result matters: returning false skips the game's AcceptMission.
/// </summary>
[HarmonyPatch(typeof(MissionAcceptUI), nameof(MissionAcceptUI.AcceptMission))]
internal static class AcceptMissionPatch {
    private static bool Prefix(MissionData missionData) => MissionSync.OnLocalAcceptMission(missionData);
}

/// <summary>
/// Void prefix, so the scene change always happens locally; the host only adds a broadcast.
/// </summary>
[HarmonyPatch(typeof(MenuUIManager), nameof(MenuUIManager.SelectScene))]
internal static class SelectScenePatch {
    private static void Prefix(string sceneToLoad) => MissionSync.OnLocalSelectScene(sceneToLoad);
}

/// <summary>
/// Void prefix: restart always runs locally and is broadcast when this player is host.
/// </summary>
[HarmonyPatch(typeof(MenuUIManager), nameof(MenuUIManager.RestartScene))]
internal static class RestartScenePatch {
    private static void Prefix() => MissionSync.OnLocalRestart();
}
