using System;
using System.Numerics;

namespace BrutalistickMP.Core;

/// <summary>
/// Rotations and limb maths in the game's convention: Z is forward, Y is up, X is right.
/// </summary>
public static class PoseMath
{
    public static Vector3 Rotate(Quaternion rotation, Vector3 v) => Vector3.Transform(v, rotation);

    /// <summary>The shortest rotation that turns <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        if (from.LengthSquared() < 1e-12f || to.LengthSquared() < 1e-12f) return Quaternion.Identity;
        var a = Vector3.Normalize(from);
        var b = Vector3.Normalize(to);
        var dot = Vector3.Dot(a, b);
        if (dot < -0.999999f)
        {
            // Opposite directions: half a turn about any axis at right angles to both.
            var axis = Vector3.Cross(Vector3.UnitX, a);
            if (axis.LengthSquared() < 1e-6f) axis = Vector3.Cross(Vector3.UnitY, a);
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.PI);
        }
        var c = Vector3.Cross(a, b);
        return Quaternion.Normalize(new Quaternion(c.X, c.Y, c.Z, 1f + dot));
    }

    /// <summary>
    /// The rotation whose Z axis points along <paramref name="forward"/> and whose Y axis is as
    /// close to <paramref name="up"/> as that allows.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        if (forward.LengthSquared() < 1e-12f) return Quaternion.Identity;
        var z = Vector3.Normalize(forward);
        var x = Vector3.Cross(up, z);
        // Looking along the up axis leaves no sideways direction; any one at right angles will do.
        if (x.LengthSquared() < 1e-12f) x = Vector3.Cross(MathF.Abs(z.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX, z);
        x = Vector3.Normalize(x);
        var y = Vector3.Cross(z, x);
        var m = new Matrix4x4(
            x.X, x.Y, x.Z, 0f,
            y.X, y.Y, y.Z, 0f,
            z.X, z.Y, z.Z, 0f,
            0f, 0f, 0f, 1f);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
    }

    /// <summary>
    /// Where a rotation faces on the ground plane, as a unit vector. Looking straight up or down
    /// it goes by the top of the head instead.
    /// </summary>
    public static Vector3 FlatForward(Quaternion rotation)
    {
        var forward = Rotate(rotation, Vector3.UnitZ);
        var flat = new Vector3(forward.X, 0f, forward.Z);
        if (flat.LengthSquared() < 1e-6f)
        {
            // Looking down, the top of the head points forward; looking up, it points back.
            var up = Rotate(rotation, Vector3.UnitY) * (forward.Y > 0 ? -1f : 1f);
            flat = new Vector3(up.X, 0f, up.Z);
            if (flat.LengthSquared() < 1e-6f) return Vector3.UnitZ;
        }
        return Vector3.Normalize(flat);
    }

    /// <summary>
    /// The elbow or knee of a two-bone limb from <paramref name="root"/> reaching for
    /// <paramref name="target"/>, bent toward <paramref name="bendDirection"/>. Both lengths are
    /// kept: a target out of reach leaves the limb straight, pointing at it.
    /// </summary>
    public static Vector3 TwoBone(Vector3 root, Vector3 target, float upper, float lower, Vector3 bendDirection)
    {
        var toTarget = target - root;
        var distance = toTarget.Length();
        var axis = distance > 1e-6f ? toTarget / distance : -Vector3.UnitY;
        // Out of reach straightens the limb; too close folds it as far as the lengths allow.
        distance = Math.Clamp(distance, MathF.Abs(upper - lower) + 1e-5f, upper + lower - 1e-5f);

        // The bend only counts at right angles to the limb's axis.
        var bend = bendDirection - axis * Vector3.Dot(bendDirection, axis);
        if (bend.LengthSquared() < 1e-10f)
        {
            bend = Vector3.Cross(axis, Vector3.UnitX);
            if (bend.LengthSquared() < 1e-10f) bend = Vector3.Cross(axis, Vector3.UnitZ);
        }
        bend = Vector3.Normalize(bend);

        // Law of cosines: how far along the axis the joint sits, then how far out.
        var along = (upper * upper - lower * lower + distance * distance) / (2f * distance);
        var outward = MathF.Sqrt(MathF.Max(0f, upper * upper - along * along));
        return root + axis * along + bend * outward;
    }

    /// <summary>
    /// The pose turned half a turn about the vertical line through <paramref name="pivot"/>, so a
    /// copy placed there faces back at the original.
    /// </summary>
    public static PoseData TurnAround(in PoseData pose, Vector3 pivot)
    {
        var half = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI);
        Vector3 P(Vector3 p) => pivot + Rotate(half, p - pivot);
        Quaternion R(Quaternion q) => Quaternion.Normalize(half * q);
        return new PoseData
        {
            HeadPos = P(pose.HeadPos), HeadRot = R(pose.HeadRot),
            LeftHandPos = P(pose.LeftHandPos), LeftHandRot = R(pose.LeftHandRot),
            RightHandPos = P(pose.RightHandPos), RightHandRot = R(pose.RightHandRot),
            ChestPos = P(pose.ChestPos), ChestRot = R(pose.ChestRot),
            PelvisPos = P(pose.PelvisPos), PelvisRot = R(pose.PelvisRot),
            FeetPos = P(pose.FeetPos),
        };
    }
}
