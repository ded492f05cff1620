/*
 * Maps a spawned enemy to a compact reference (a prefab kind plus an index into the spawner's
 * prefab arrays) and back again. Prefabs and instances are matched by a structural signature built
 * from child and mesh names, not by object name. Identify computes the enemy's signature and scans
 * the spawner's lists in kind order, caching each prefab's signature by instance id. Resolve
 * reverses the lookup by using the same List helper, so both sides see the same ordering. LookHash
 * and Extras summarize the parts an instance has gained as "(Clone)" objects.
 */
using Il2Cpp;
using MelonLoader;
using UnityEngine;

namespace BrutalistickMP;

internal static class EnemyCatalog
{
    // Prefab signatures, cached by instance id.
    private static readonly Dictionary<int, string> PrefabSignatures = new();

    /// <summary>
    /// The first prefab whose signature equals the enemy's wins, searched by kind and then by
    /// index. Two prefabs with identical signatures therefore always resolve to the earlier one.
    /// Returns null when nothing matches.
    /// </summary>
    public static PrefabRef? Identify(EnemyWaveSpawner spawner, GameObject enemy)
    {
        string signature = Signature(enemy);
        // The byte values 0 to 3 are cast to PrefabKind. Any kind other than Ranged, Melee or
        // Zombie falls to the dummy-prefab branch in List.
        for (byte k = 0; k <= 3; k++)
        {
            var list = List(spawner, (PrefabKind)k);
            for (int i = 0; i < list.Count; i++)
            {
                var prefab = list[i];
                if (prefab == null) continue;
                int id = prefab.GetInstanceID();
                // Each prefab's signature is walked only once per instance id, and later calls
                // read it from the cache.
                if (!PrefabSignatures.TryGetValue(id, out var sig))
                    PrefabSignatures[id] = sig = Signature(prefab);
                if (sig == signature)
                    return new PrefabRef((PrefabKind)k, i);
            }
        }
        return null;
    }

    public static GameObject? Resolve(EnemyWaveSpawner spawner, PrefabRef r)
    {
        var list = List(spawner, r.Kind);
        // A stale or mismatched index yields null instead of throwing. For example, Index 5 on a
        // three-entry list returns null.
        if (r.Index < 0 || r.Index >= list.Count) return null;
        return list[r.Index];
    }

    static IReadOnlyList<GameObject> List(EnemyWaveSpawner spawner, PrefabKind kind)
    {
        return kind switch
        {
            PrefabKind.Ranged => Wrap(spawner.rangedPrefabs),
            PrefabKind.Melee => Wrap(spawner.meleePrefabs),
            PrefabKind.Zombie => Wrap(spawner.zombiePrefabs),
            _ => spawner.dummyEnemyPrefab != null
                ? new[] { spawner.dummyEnemyPrefab } : Array.Empty<GameObject>(),
        };
    }

    /// <summary>
    /// Copies the Il2Cpp array into a managed array so it can be returned as an IReadOnlyList. A
    /// null array becomes an empty list.
    /// </summary>
    static IReadOnlyList<GameObject> Wrap(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> arr)
    {
        if (arr == null) return Array.Empty<GameObject>();
        var list = new GameObject[arr.Length];
        for (int i = 0; i < arr.Length; i++) list[i] = arr[i];
        return list;
    }

    // Child part names plus mesh names. Distinguishes prefab variants that
    // share a root name.
    public static string Signature(GameObject root)
    {
        // The walk is depth-first pre-order, and every name is followed by '|'. The root's own
        // name is left out. A child named "…(Clone)" is skipped together with its whole subtree,
        // because the continue comes before the recursive Walk. For example, child "Body" with
        // mesh "BodyMesh" and grandchild "Head" gives "Body|BodyMesh|Head|".
        var sb = new System.Text.StringBuilder();
        void Walk(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (c.name.EndsWith("(Clone)")) continue;
                sb.Append(c.name).Append('|');
                var mf = c.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    sb.Append(mf.sharedMesh.name).Append('|');
                Walk(c);
            }
        }
        Walk(root.transform);
        return sb.ToString();
    }

    // Hash of the active top-level children plus every spawned (Clone) part
    // and its parent.
    public static int LookHash(GameObject root)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < root.transform.childCount; i++)
        {
            var c = root.transform.GetChild(i);
            // Only active direct children count, in child-index order, so toggling a top-level
            // part changes the hash.
            if (c.gameObject.activeSelf) sb.Append(c.name).Append('|');
        }
        // Inactive objects are included so hidden clone parts still count toward the look. The
        // root itself is no part: a copy's root is renamed.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t != root.transform && t.name.EndsWith("(Clone)"))
                sb.Append(t.parent != null ? t.parent.name : "").Append('>')
                  .Append(t.name).Append('|');
        // The string is reduced to an int with Core.SceneHash.Of.
        return Core.SceneHash.Of(sb.ToString());
    }

    // Part count and (Clone) parts, for diagnostics.
    public static string Extras(GameObject root)
    {
        var sb = new System.Text.StringBuilder();
        int total = 0;
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            total++;
            // Contains matches "(Clone)" anywhere in the name. The total counts every transform,
            // including the root and inactive ones.
            if (t.name.Contains("(Clone)"))
                sb.Append(t.parent != null ? t.parent.name : "").Append('>')
                  .Append(t.name).Append(' ');
        }
        return $"{total} parts; extras: {sb}";
    }
}
