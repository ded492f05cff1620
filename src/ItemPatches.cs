using HarmonyLib;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons.Guns;

namespace BrutalistickMP;

/// <summary>
/// Hands, guns and the spawn gun: what the local player takes, fires and spawns is handed to the
/// item and enemy sync.
/// </summary>
[HarmonyPatch(typeof(HVRGrabbable), nameof(HVRGrabbable.InternalOnGrabbed))]
internal static class GrabbedPatch
{
    /// <summary>
    /// Ownership is taken before the grab goes through, so the item is ours by the time it is held.
    /// </summary>
    static void Prefix(HVRGrabbable __instance, HVRGrabberBase grabber)
        => Guard.Run(() => ItemSync.BeforeGrabbed(__instance, grabber), "HVRGrabbable.InternalOnGrabbed");

    static void Postfix(HVRGrabbable __instance, HVRGrabberBase grabber)
        => Guard.Run(() =>
        {
            ItemSync.AfterGrabbed(__instance, grabber);
            EnemySync.OnLocalGrab(__instance, grabber);
        }, "HVRGrabbable.InternalOnGrabbed");
}

[HarmonyPatch(typeof(HVRGrabbable), nameof(HVRGrabbable.InternalOnReleased))]
internal static class ReleasedPatch
{
    static void Postfix(HVRGrabbable __instance, HVRGrabberBase grabber)
        => Guard.Run(() => EnemySync.OnLocalRelease(__instance, grabber), "HVRGrabbable.InternalOnReleased");
}

[HarmonyPatch(typeof(HVRGunBase), nameof(HVRGunBase.FireBullet))]
internal static class FireBulletPatch
{
    /// <summary>
    /// A postfix, so only a shot that was fired is reported; the direction is the one fired along.
    /// </summary>
    static void Postfix(HVRGunBase __instance, UnityEngine.Vector3 direction)
        => Guard.Run(() =>
        {
            ItemSync.AfterFire(__instance, direction);
            PvpSync.OnLocalShot(__instance, direction);
        }, "HVRGunBase.FireBullet");
}

[HarmonyPatch(typeof(SpawnGunManager), nameof(SpawnGunManager.SpawnItem))]
internal static class SpawnGunPatch
{
    /// <summary>
    /// The bool result decides whether the game spawns; the seed rolled here reaches the postfix
    /// through __state.
    /// </summary>
    static bool Prefix(SpawnGunManager __instance, out int __state)
    {
        int seed = 0;
        bool spawn = Guard.Run(() => EnemySync.BeforeSpawnGun(__instance, out seed), "SpawnGunManager.SpawnItem");
        __state = seed;
        return spawn;
    }

    /// <summary>
    /// A spawn that went to the host made nothing here, so there is nothing of ours to share.
    /// </summary>
    static void Postfix(SpawnGunManager __instance, int __state)
        => Guard.Run(() =>
        {
            EnemySync.AfterSpawnGun(__instance, __state);
            if (__state != EnemySync.SpawnSentToHost) ItemSync.AfterSpawnGun(__instance);
        }, "SpawnGunManager.SpawnItem");
}
