/*
 * The explicit type list pins the eight-parameter overload of InitiateSlicing. The prefix forwards
 * the plane, hit point, velocity, connected body and re-enable distance to EnemySync.BeforeSlice.
 * It returns void, so the vanilla slice always runs afterwards.
 */
using HarmonyLib;
using Il2Cpp;

namespace BrutalistickMP;

[HarmonyPatch(typeof(SliceOnInputCustom), nameof(SliceOnInputCustom.InitiateSlicing),
    typeof(UnityEngine.Plane), typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3),
    typeof(UnityEngine.Rigidbody), typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Collider>),
    typeof(UnityEngine.Rigidbody), typeof(float), typeof(UnityEngine.Rigidbody))]
internal static class SlicePatch
{
    static void Prefix(SliceOnInputCustom __instance, UnityEngine.Plane slicePlaneWorld, UnityEngine.Vector3 hitPoint, UnityEngine.Vector3 worldVelocity, UnityEngine.Rigidbody directlyConnectedRb, float reEnableCollisionDistance)
        => Guard.Run(() => EnemySync.BeforeSlice(__instance, slicePlaneWorld, hitPoint, worldVelocity, directlyConnectedRb, reEnableCollisionDistance), "SliceOnInputCustom.InitiateSlicing");
}
