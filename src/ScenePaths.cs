/*
 * Builds text keys for objects already in the level and finds them again: the index of the
 * object's root among its scene's roots, the path below that root, then a bar and the object's
 * name. Resolve reads keys against the active scene and accepts a hit only when its name matches.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrutalistickMP;

/// <summary>Stable keys for things that already exist in the level: root index, path and name.</summary>
internal static class ScenePaths
{
    public static string Of(GameObject go)
    {
        var root = go.transform.root;
        var roots = go.scene.GetRootGameObjects();
        int ri = -1;
        // If the root is not found, ri stays -1 and Resolve rejects the key.
        for (int i = 0; i < roots.Length; i++) if (roots[i] == root.gameObject) ri = i;
        var path = Paths.Of(go.transform, root);
        return $"{ri}{(path.Length > 0 ? "/" + path : "")}|{go.name}";
    }

    public static GameObject? Resolve(string key)
    {
        // For "3/Props/Crate|Crate", the name is "Crate", the root index is 3 and "Props/Crate" is
        // resolved below that root.
        int bar = key.LastIndexOf('|');
        if (bar < 0) return null;
        var path = key[..bar];
        var name = key[(bar + 1)..];
        int slash = path.IndexOf('/');
        if (!int.TryParse(slash < 0 ? path : path[..slash], out int ri)) return null;
        var roots = SceneManager.GetActiveScene().GetRootGameObjects();
        if (ri < 0 || ri >= roots.Length) return null;
        var t = Paths.Resolve(roots[ri].transform, slash < 0 ? "" : path[(slash + 1)..]);
        return t is not null && t.name == name ? t.gameObject : null;
    }
}
