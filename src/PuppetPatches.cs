/*
 * Each enemy attack entry point (melee collision, zombie triggers, bites, swipes and grabs) gets a
 * prefix that returns PuppetAttack.Allow. When the owning object is a puppet, Allow returns false
 * and Harmony skips the vanilla attack.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppActiveRagdoll;

namespace BrutalistickMP;

/// <summary>
/// Stops replicas from attacking: each attack component is denied at its
/// source when the object it belongs to is a puppet.
/// </summary>
internal static class PuppetAttack
{
    /// <summary>
    /// The check uses transform.root, so a component anywhere in a hierarchy is judged by its
    /// top-level object. A component on a child part of a puppet is therefore also denied.
    /// </summary>
    public static bool Allow(UnityEngine.Component c) =>
        !EnemySync.IsPuppet(c.transform.root.gameObject);
}

[HarmonyPatch(typeof(EnemyMeleeManager), nameof(EnemyMeleeManager.OnCollisionEnter))]
internal static class PuppetMeleePatch
{
    static bool Prefix(EnemyMeleeManager __instance) => PuppetAttack.Allow(__instance);
}

[HarmonyPatch(typeof(ZombieAttackTrigger), nameof(ZombieAttackTrigger.OnTriggerEnter))]
internal static class PuppetZombieTriggerPatch
{
    static bool Prefix(ZombieAttackTrigger __instance) => PuppetAttack.Allow(__instance);
}

[HarmonyPatch(typeof(ZombieAttackingManager), nameof(ZombieAttackingManager.PlayerEnteredTrigger))]
internal static class PuppetZombieBitePatch
{
    static bool Prefix(ZombieAttackingManager __instance) => PuppetAttack.Allow(__instance);
}

[HarmonyPatch(typeof(ZombieSwipeAttackManager), nameof(ZombieSwipeAttackManager.PlayerEnteredTrigger))]
internal static class PuppetZombieSwipePatch
{
    static bool Prefix(ZombieSwipeAttackManager __instance) => PuppetAttack.Allow(__instance);
}

[HarmonyPatch(typeof(ZombieGrabScript), nameof(ZombieGrabScript.OnTriggerEnter))]
internal static class PuppetZombieGrabPatch
{
    static bool Prefix(ZombieGrabScript __instance) => PuppetAttack.Allow(__instance);
}

[HarmonyPatch(typeof(GrabScript), nameof(GrabScript.OnTriggerEnter))]
internal static class PuppetGrabPatch
{
    static bool Prefix(GrabScript __instance) => PuppetAttack.Allow(__instance);
}
