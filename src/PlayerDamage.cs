using System.Numerics;
using Il2Cpp;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace BrutalistickMP;

/// <summary>
/// A hit that landed on a player's body on the host. Only ever runs on that player's own machine, so
/// "which body" is just whichever bridge is closest.
/// </summary>
internal static class PlayerDamage
{
    private static GameObject _hitSource;

    public static void ApplyFromHost(Core.PlayerHitMsg m) => Apply(m.Kind, m.Damage, m.Point, m.Force);

    public static void Apply(Core.PlayerHitKind kind, float damage, Vector3 hitPoint, Vector3 force)
    {
        var at = hitPoint.ToU();
        PlayerDamageBridge best = null;
        float bestDist = float.MaxValue;
        // Only active bridges are found; ones without a health manager are skipped.
        foreach (var bridge in UnityEngine.Object.FindObjectsOfType<PlayerDamageBridge>())
        {
            if (bridge.healthManager == null) continue;
            float d = Vector3.Distance(bridge.transform.position.ToN(), hitPoint);
            if (d < bestDist) { bestDist = d; best = bridge; }
        }
        // No bridge, or a player already dead, drops the hit.
        if (best == null || best.healthManager.hasPlayerDied) return;

        switch (kind)
        {
            case Core.PlayerHitKind.Melee:
                // Melee goes through the bullet path, pointing against the blow; a near-zero force
                // points up instead.
                var into = force.Length() > 0.01f ? -Vector3.Normalize(force) : Vector3.UnitY;
                best.healthManager.HitByBullet(at, into.ToU(), damage);
                break;
            case Core.PlayerHitKind.ZombieHit:
                // Made once and kept across loads as the hit's origin for the game.
                if (_hitSource is null) _hitSource = new GameObject("BMP hit source");
                UnityEngine.Object.DontDestroyOnLoad(_hitSource);
                // a position behind the blow, so the game sees where the hit came from
                var fromDir = force.Length() > 0.01f ? Vector3.Normalize(force) : Vector3.UnitZ;
                // One metre back from the hit point along the push.
                _hitSource.transform.position = (hitPoint - fromDir).ToU();
                best.HitByZombie(at, damage, _hitSource.transform, force.Length());
                break;
            case Core.PlayerHitKind.ZombieBite:
                best.BittenByZombie(damage);
                break;
        }
    }
}
