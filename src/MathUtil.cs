/*
 * Converts vectors and quaternions between Unity's types and System.Numerics one component at a
 * time, and parses hex colour strings.
 */
using System.Globalization;
using UnityEngine;

namespace BrutalistickMP;

internal static class MathUtil {
    public static System.Numerics.Vector3 ToN(this Vector3 v) => new(v.x, v.y, v.z);
    public static System.Numerics.Quaternion ToN(this Quaternion q) => new(q.x, q.y, q.z, q.w);

    public static Vector3 ToU(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    public static Quaternion ToU(this System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>
    /// Needs exactly six hex digits once spaces and any leading '#' are trimmed: "#FF8A1F" gives
    /// red 255/255 = 1, green 138/255 ≈ 0.54 and blue 31/255 ≈ 0.12, with alpha 1. Any other input
    /// returns false and leaves color at default.
    /// </summary>
    public static bool TryParseColor(string hex, out Color color) {
        color = default;
        hex = hex.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, null, out var value)) return false;
        color = new Color(((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f, 1f);
        return true;
    }
}
