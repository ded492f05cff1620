/*
 * Normalizes a rotation, drops its largest component and scales the other three into signed 16-bit
 * values; Read rebuilds the dropped component from unit length.
 */
using System;
using System.Numerics;

namespace BrutalistickMP.Core;

/// Smallest-three rotations: one byte for the axis that was dropped, 16 bits for
/// each of the other three, 7 bytes instead of 16.
public static class QuaternionPacking
{
    private const float Range = 0.70710678f;   // 1 / sqrt(2), the rest of each axis

    public static unsafe void Write(PacketWriter w, Quaternion q)
    {
        q = Quaternion.Normalize(q);
        var v = stackalloc float[4] { q.X, q.Y, q.Z, q.W };
        var span = new Span<float>(v, 4);
        int drop = 0;
        for (int i = 1; i < 4; i++)
            if (MathF.Abs(span[i]) > MathF.Abs(span[drop])) drop = i;
        // q and -q are the same rotation, so flipping the signs makes the dropped component
        // positive, which Read assumes when it takes the positive root.
        float sign = span[drop] < 0 ? -1f : 1f;

        w.WriteByte((byte)drop);
        for (int i = 0; i < 4; i++)
        {
            if (i == drop) continue;
            // A non-largest component can never exceed Range in size, so dividing by Range maps
            // each into -1..1, and the clamp absorbs rounding.
            float part = Math.Clamp(span[i] * sign / Range, -1f, 1f);
            w.WriteUShort((ushort)(short)MathF.Round(part * 32767f));
        }
    }

    public static Quaternion Read(ref PacketReader r)
    {
        int drop = r.ReadByte();
        if (drop > 3) throw new ProtocolException("bad quaternion");
        Span<float> v = stackalloc float[4];
        float rest = 0;
        for (int i = 0; i < 4; i++)
        {
            if (i == drop) continue;
            v[i] = (short)r.ReadUShort() / 32767f * Range;
            rest += v[i] * v[i];
        }
        // For the identity (0,0,0,1), drop is 3 and the three parts sent are 0, so rest is 0 and W
        // returns as 1. Max keeps the root real if quantization pushes rest slightly above 1.
        v[drop] = MathF.Sqrt(MathF.Max(0, 1f - rest));
        return new Quaternion(v[0], v[1], v[2], v[3]);
    }
}
