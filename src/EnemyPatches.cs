/*
 * Harmony hooks route enemy spawning, cosmetic randomizers, bullet hit force, collider-bridge
 * bullet events and StickHealth hit reactions into EnemySync. Most bodies run through Guard.Run,
 * so an exception is logged and a bool prefix falls back to true, letting the vanilla method run.
 * The spawn and reaction prefixes return bool, and false makes Harmony skip the vanilla method.
 * The bullet-hit patch hands a value from its prefix to its postfix through Harmony's __state.
 * Bullet managers store their hit force in the shared static BulletForce.Current before their hits
 * are processed.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppActiveRagdoll;

namespace BrutalistickMP;

[HarmonyPatch(typeof(EnemyWaveSpawner), nameof(EnemyWaveSpawner.InstantiateEnemy))]
internal static class InstantiateEnemyPatch
{
    /// <summary>
    /// The prefix and postfix bracket the vanilla instantiation, and the postfix receives both the
    /// requested enemy number and the object that was created.
    /// </summary>
    static void Prefix() => Guard.Run(EnemySync.BeforeInstantiate, "InstantiateEnemy");
    static void Postfix(int enemNum, UnityEngine.GameObject __result)
        => Guard.Run(() => EnemySync.AfterInstantiate(enemNum, __result), "InstantiateEnemy");
}

[HarmonyPatch(typeof(EnemyWaveSpawner), nameof(EnemyWaveSpawner.SpawnNewEnemy))]
internal static class SpawnNewEnemyPatch
{
    /// <summary>
    /// When AllowLocalSpawning returns false, Harmony skips the vanilla spawn. The postfix below
    /// still runs in either case.
    /// </summary>
    static bool Prefix() => EnemySync.AllowLocalSpawning();
    static void Postfix(EnemyWaveSpawner __instance)
        => Guard.Run(() => EnemySync.AfterSpawn(__instance), "SpawnNewEnemy");
}

[HarmonyPatch(typeof(EnemyWaveSpawner), nameof(EnemyWaveSpawner.SpawnNewAIEnemy))]
internal static class SpawnNewAIEnemyPatch
{
    static bool Prefix() => EnemySync.AllowLocalSpawning();
    static void Postfix(EnemyWaveSpawner __instance)
        => Guard.Run(() => EnemySync.AfterSpawn(__instance), "SpawnNewAIEnemy");
}

// Randomized cosmetics on spawned enemies.
[HarmonyPatch(typeof(StickHatOnStart), nameof(StickHatOnStart.Start))]
internal static class HatStartPatch
{
    /// <summary>
    /// The prefix runs before the vanilla Start randomizes the enemy's look. Each cosmetic
    /// component passes its own constant to BeforeCosmeticStart.
    /// </summary>
    static void Prefix(StickHatOnStart __instance) => Guard.Run(() => EnemySync.BeforeCosmeticStart(__instance, 1191), "StickHatOnStart");
}

[HarmonyPatch(typeof(RandomClothesColorOnStart), nameof(RandomClothesColorOnStart.Start))]
internal static class ClothesStartPatch
{
    static void Prefix(RandomClothesColorOnStart __instance) => Guard.Run(() => EnemySync.BeforeCosmeticStart(__instance, 451), "RandomClothesColorOnStart");
}

// ---------------------------------------------------------------------------
// Gunshots. The bullet's hit force is recorded before its hits are processed.

[HarmonyPatch(typeof(BulletManager), nameof(BulletManager.BulletRaycast))]
internal static class BulletRaycastPatch
{
    /// <summary>
    /// The force is stored before the raycast processes its hits, so that hit handling reads this
    /// bullet's value. The static is overwritten by every bullet.
    /// </summary>
    static void Prefix(BulletManager __instance) => BulletForce.Current = __instance.bulletHitForce;
}

[HarmonyPatch(typeof(BulletManager), nameof(BulletManager.OnCollisionEnter))]
internal static class BulletCollisionPatch
{
    /// <summary>
    /// Collision-based hits record the force the same way as the raycast path.
    /// </summary>
    static void Prefix(BulletManager __instance) => BulletForce.Current = __instance.bulletHitForce;
}

// ---------------------------------------------------------------------------
// Gunshot authority.

// Bullet hits on a collider bridge go through the puppet path first and are
// then reported for the host.
[HarmonyPatch(typeof(ColliderBridge), nameof(ColliderBridge.HitByBullet))]
internal static class BridgeHitByBulletPatch
{
    /// <summary>
    /// The prefix's return value travels to the postfix through __state. If BeforePuppetBullet
    /// throws, Guard logs the error and queued keeps its default of -1.
    /// </summary>
    static void Prefix(ColliderBridge __instance, float damage, string caliber, UnityEngine.Vector3 hitPosition, UnityEngine.Vector3 rayDir, UnityEngine.Vector3 hitNormal, float exitWoundGoreValue, out int __state)
    {
        int queued = -1;
        Guard.Run(() => queued = EnemySync.BeforePuppetBullet(__instance, Core.BulletEvent.Hit,
            damage, caliber, hitPosition, rayDir, hitNormal, exitWoundGoreValue), "HitByBullet");
        __state = queued;
    }

    static void Postfix(ColliderBridge __instance, float damage, string caliber, UnityEngine.Vector3 hitPosition, UnityEngine.Vector3 rayDir, UnityEngine.Vector3 hitNormal, float exitWoundGoreValue, int __state)
        => Guard.Run(() =>
        {
            // The puppet step finishes first, and only then is the same hit reported for the host.
            EnemySync.AfterPuppetBullet(__instance, __state);
            EnemySync.AfterHostBullet(__instance, Core.BulletEvent.Hit, damage, caliber,
                hitPosition, rayDir, hitNormal, exitWoundGoreValue);
        }, "HitByBullet");
}
/// <summary>
/// Exit events pass 0 damage and put exitDirection in the ray-direction slot. BeforePuppetBullet's
/// return value is discarded here, so no __state is used.
/// </summary>
[HarmonyPatch(typeof(ColliderBridge), nameof(ColliderBridge.ExitedBullet))]
internal static class BridgeExitedBulletPatch
{
    // Exit wounds run through the same path as entries.
    static void Prefix(ColliderBridge __instance, UnityEngine.Vector3 hitPosition, UnityEngine.Vector3 hitNormal, string caliber, UnityEngine.Vector3 exitDirection, float exitWoundGoreValue)
        => Guard.Run(() => EnemySync.BeforePuppetBullet(__instance, Core.BulletEvent.Exit, 0,
            caliber, hitPosition, exitDirection, hitNormal, exitWoundGoreValue), "ExitedBullet");

    static void Postfix(ColliderBridge __instance, UnityEngine.Vector3 hitPosition, UnityEngine.Vector3 hitNormal, string caliber, UnityEngine.Vector3 exitDirection, float exitWoundGoreValue)
        => Guard.Run(() => EnemySync.AfterHostBullet(__instance, Core.BulletEvent.Exit, 0,
            caliber, hitPosition, exitDirection, hitNormal, exitWoundGoreValue), "ExitedBullet");
}
[HarmonyPatch(typeof(ColliderBridge), nameof(ColliderBridge.OnCollisionEnter))]
internal static class BridgeCollisionPatch
{
    /// <summary>
    /// Physical collisions on a bridge are forwarded only after vanilla handling has finished.
    /// </summary>
    static void Postfix(ColliderBridge __instance, UnityEngine.Collision collision)
        => Guard.Run(() => EnemySync.AfterPuppetCollision(__instance, collision), "ColliderBridge collision");
}

// ---------------------------------------------------------------------------
// Hit reactions live in StickHealth rather than the bridge, so each reaction
// entry point asks whether this body may react locally.
[HarmonyPatch(typeof(StickHealth), nameof(StickHealth.HitByBullet))]
internal static class StickHitByBulletPatch
{
    /// <summary>
    /// Returning false suppresses the vanilla reaction on this body. If the check throws, Guard
    /// returns true and the reaction runs as vanilla.
    /// </summary>
    static bool Prefix(StickHealth __instance) => Guard.Run(() => EnemySync.AllowStickReaction(__instance), "StickHealth.HitByBullet");
}
[HarmonyPatch(typeof(StickHealth), nameof(StickHealth.StartStaggering))]
internal static class StickStaggerPatch
{
    static bool Prefix(StickHealth __instance) => Guard.Run(() => EnemySync.AllowStickReaction(__instance), "StickHealth.StartStaggering");
}
[HarmonyPatch(typeof(StickHealth), nameof(StickHealth.StartFlailingOrProtecting))]
internal static class StickFlailPatch
{
    static bool Prefix(StickHealth __instance) => Guard.Run(() => EnemySync.AllowStickReaction(__instance), "StickHealth.StartFlailingOrProtecting");
}
/// <summary>
/// The empty type array selects the parameterless ForceUnbalance overload, while the next patch
/// selects the overload taking a bool. Both are gated by the same check.
/// </summary>
[HarmonyPatch(typeof(StickHealth), nameof(StickHealth.ForceUnbalance), new System.Type[] { })]
internal static class StickUnbalancePatch
{
    static bool Prefix(StickHealth __instance) => Guard.Run(() => EnemySync.AllowStickReaction(__instance), "StickHealth.ForceUnbalance");
}
[HarmonyPatch(typeof(StickHealth), nameof(StickHealth.ForceUnbalance), new System.Type[] { typeof(bool) })]
internal static class StickUnbalance2Patch
{
    static bool Prefix(StickHealth __instance) => Guard.Run(() => EnemySync.AllowStickReaction(__instance), "StickHealth.ForceUnbalance");
}
