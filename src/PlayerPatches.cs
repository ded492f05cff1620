/*
 * Each enemy-to-player damage entry point gets a prefix that returns the verdict from
 * PlayerProxies. A false verdict skips the vanilla damage. If the check throws, Guard returns true
 * and the damage applies as vanilla.
 */
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using UnityEngine;

namespace BrutalistickMP;

/// <summary>
/// Local player hits under authority. Each entry point through which enemies
/// damage the player asks the proxy layer whether the vanilla damage may run.
/// </summary>
[HarmonyPatch(typeof(PlayerDamageBridge), nameof(PlayerDamageBridge.HitByBullet))]
internal static class ProxyBulletPatch
{
    static bool Prefix(PlayerDamageBridge __instance)
        => Guard.Run(() => PlayerProxies.OnBridgeBullet(__instance), "PlayerDamageBridge.HitByBullet");
}

[HarmonyPatch(typeof(PlayerDamageBridge), nameof(PlayerDamageBridge.HitByZombie))]
internal static class ProxyZombieHitPatch
{
    /// <summary>
    /// The hit point, damage, pelvis and force are forwarded, so the proxy layer has the full hit
    /// details.
    /// </summary>
    static bool Prefix(PlayerDamageBridge __instance, UnityEngine.Vector3 hitPoint, float damage, UnityEngine.Transform zombiePelvis, float hitForce)
        => Guard.Run(() => PlayerProxies.OnBridgeZombieHit(__instance, hitPoint, damage, zombiePelvis, hitForce), "PlayerDamageBridge.HitByZombie");
}

[HarmonyPatch(typeof(PlayerDamageBridge), nameof(PlayerDamageBridge.BittenByZombie))]
internal static class ProxyBitePatch
{
    static bool Prefix(PlayerDamageBridge __instance, float damage)
        => Guard.Run(() => PlayerProxies.OnBridgeBite(__instance, damage), "PlayerDamageBridge.BittenByZombie");
}

[HarmonyPatch(typeof(PlayerHealthManager), nameof(PlayerHealthManager.HitDetected))]
internal static class ProxyMeleePatch
{
    /// <summary>
    /// This is a PlayerHealthManager method, so the bridge is bound by the parameter name dmgBridge
    /// rather than through __instance.
    /// </summary>
    static bool Prefix(PlayerDamageBridge dmgBridge, UnityEngine.Collision collision)
        => Guard.Run(() => PlayerProxies.OnMeleeHit(dmgBridge, collision), "PlayerHealthManager.HitDetected");
}
