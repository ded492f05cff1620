using Il2Cpp;
using UnityEngine;

namespace BrutalistickMP;

/// <summary>
/// Prefabs by name from the game's own spawn-gun catalog, which is how an item or enemy one machine
/// made is made again on another.
/// </summary>
internal static class ItemCatalog
{
    private const string CloneSuffix = "(Clone)";

    private static readonly Dictionary<string, GameObject> Found = new();

    /// <summary>The catalog prefab with this name, or null when this game has none.</summary>
    public static GameObject? Find(string name)
    {
        if (Found.TryGetValue(name, out var cached) && cached != null) return cached;
        var catalog = SpawnGunManager.spawnableItems;
        if (catalog == null) return null;
        for (int i = 0; i < catalog.Count; i++)
        {
            var prefab = catalog[i]?.itemPrefab;
            if (prefab != null && prefab.name == name) return Found[name] = prefab;
        }
        return null;
    }

    /// <summary>The name an instance's prefab has: "9mmPistol(Clone)" gives "9mmPistol".</summary>
    public static string BaseName(string name)
    {
        var at = name.IndexOf(CloneSuffix, StringComparison.Ordinal);
        return (at < 0 ? name : name[..at]).Trim();
    }

    /// <summary>Prefabs may be unloaded with a scene, so they are looked up again after one.</summary>
    public static void Forget() => Found.Clear();
}
