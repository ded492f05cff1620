using HarmonyLib;
using Il2Cpp;

namespace BrutalistickMP;

/// <summary>
/// Client-side mission flow. Both mission-complete buttons are routed
/// through the mission sync before the vanilla behavior runs.
/// </summary>
[HarmonyPatch(typeof(MissionComplete), nameof(MissionComplete.ContinueMission))]
internal static class ContinueMissionPatch
{
    /// <summary>
    /// The bool result decides whether the vanilla continue runs.
    /// </summary>
    static bool Prefix() => Guard.Run(MissionSync.OnLocalContinue, "ContinueMission");
}

[HarmonyPatch(typeof(MissionComplete), nameof(MissionComplete.ReturnToMainHub))]
internal static class ReturnToHubPatch
{
    /// <summary>
    /// A void prefix, so returning to the hub always runs vanilla after the sync call.
    /// </summary>
    static void Prefix() => Guard.Run(MissionSync.OnLocalReturnToHub, "ReturnToMainHub");
}
