using HarmonyLib;
using Il2Cpp;

namespace BrutalistickMP;

// Reports every shot after it has fired.
[HarmonyPatch(typeof(StickGunManager), nameof(StickGunManager.FireGun))]
internal static class FireGunPatch
{
    /// <summary>
    /// A postfix, so only shots that reached the end of FireGun without an exception are reported.
    /// </summary>
    static void Postfix(StickGunManager __instance)
        => Guard.Run(() => EnemySync.AfterHostShot(__instance), "FireGun");
}
