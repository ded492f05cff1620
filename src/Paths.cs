using UnityEngine;

namespace BrutalistickMP;

/// <summary>
/// A part of a hierarchy named by its path below the root, so the same part can be found in
/// another machine's copy.
/// </summary>
internal static class Paths
{
    /// <summary>
    /// Names from below <paramref name="root"/> down to <paramref name="t"/>, joined by '/'; ""
    /// for the root itself. For example "Hips/Spine/Head".
    /// </summary>
    public static string Of(Transform t, Transform root)
    {
        var names = new List<string>();
        for (var cur = t; cur != null && cur != root; cur = cur.parent) names.Add(cur.name);
        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>The transform at <paramref name="path"/> below <paramref name="root"/>, or null.</summary>
    public static Transform? Resolve(Transform root, string path)
    {
        var t = root;
        if (path.Length == 0) return t;
        foreach (var name in path.Split('/'))
        {
            Transform? next = null;
            for (int i = 0; i < t.childCount && next == null; i++)
                if (t.GetChild(i).name == name) next = t.GetChild(i);
            if (next == null) return null;
            t = next;
        }
        return t;
    }
}
