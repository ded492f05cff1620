using System.Collections.Generic;
using System.Numerics;

namespace BrutalistickMP.Core;

/// <summary>One body part's world transform.</summary>
public struct PartPose(Vector3 position, Quaternion rotation)
{
    public Vector3 Position = position;
    public Quaternion Rotation = rotation;
}

/// <summary>
/// Turns a peer's tracking points into a whole body.
///
/// Rigid parts ride their frame at a fixed offset captured from the calibration pose, limb
/// bones are solved with <see cref="PoseMath.TwoBone"/> toward the mapped hand or foot, and
/// pelvis and chest follow their tracked frames.
///
/// <para>Pure math, no engine types. Construct once; <see cref="Solve"/> allocates nothing per
/// call.</para>
/// </summary>
public sealed class BodySolver
{
    private readonly PoseData _cal;
    private readonly Vector3 _pelvisRightLocal, _chestRightLocal, _chestUpLocal;

    public int Count { get; private set; }

    private readonly List<Rigid> _rigid = [];
    private readonly List<int> _rigidIndex = [];
    private readonly List<Limb> _limbs = [];

    public BodySolver(in PoseData calibrationPose, Vector3 pelvisRight, Vector3 chestRight)
    {
        _cal = calibrationPose;

        // Captured in each frame's local space, so they keep the orientation the
        // calibration pose had and turn with the frame.
        _pelvisRightLocal = SafeNormal(
            PoseMath.Rotate(Quaternion.Inverse(_cal.PelvisRot), pelvisRight), Vector3.UnitX);
        _chestRightLocal = SafeNormal(
            PoseMath.Rotate(Quaternion.Inverse(_cal.ChestRot), chestRight), Vector3.UnitX);
        var chestUp = PoseMath.Rotate(Quaternion.Inverse(_cal.ChestRot), Vector3.UnitY);
        // The up axis is made orthogonal to the right axis so the pair is a proper basis even if
        // calibration gave skewed axes.
        _chestUpLocal = SafeNormal(chestUp - _chestRightLocal * Vector3.Dot(chestUp, _chestRightLocal), Vector3.UnitY);
    }

    /// <summary>
    /// A part riding its frame at the offset it had in <paramref name="world"/> while the
    /// calibration pose was current.
    /// </summary>
    public int AddRigid(BodyFrame frame, PartPose world)
    {
        var (fp, fr) = Frame(frame, in _cal);
        var inv = Quaternion.Inverse(fr);
        _rigid.Add(new Rigid
        {
            Frame = frame,
            LocalPos = PoseMath.Rotate(inv, world.Position - fp),
            LocalRot = Quaternion.Normalize(inv * world.Rotation),
        });
        // Rigid parts and limbs share one index space; this records the slot so Solve can write
        // out of insertion order.
        _rigidIndex.Add(Count);
        return Count++;
    }

    /// <summary>
    /// Two hinging bones per limb. Each keeps its own rotation about its own length, read
    /// once from the calibration pose, and both turn with the frame they are rooted in.
    /// </summary>
    public (int Upper, int Lower) AddLimb(
        bool leg, LimbSide side,
        PartPose upperWorld, Vector3 upperNear, Vector3 upperFar,
        PartPose lowerWorld, Vector3 lowerNear, Vector3 lowerFar)
    {
        var rootFrame = leg ? BodyFrame.Pelvis : BodyFrame.Chest;
        var targetFrame = leg ? BodyFrame.Feet : side == LimbSide.Left ? BodyFrame.LeftHand : BodyFrame.RightHand;
        var (rp, rr) = Frame(rootFrame, in _cal);
        var (tp, tr) = Frame(targetFrame, in _cal);

        var limb = new Limb
        {
            Leg = leg,
            Side = side,
            RootOffset = PoseMath.Rotate(Quaternion.Inverse(rr), upperWorld.Position + PoseMath.Rotate(upperWorld.Rotation, upperNear) - rp),
            TargetOffset = PoseMath.Rotate(Quaternion.Inverse(tr), lowerWorld.Position + PoseMath.Rotate(lowerWorld.Rotation, lowerFar) - tp),
            Upper = MathF.Max(0.01f, Vector3.Distance(upperWorld.Position + PoseMath.Rotate(upperWorld.Rotation, upperNear),
                (upperWorld.Position + PoseMath.Rotate(upperWorld.Rotation, upperFar) + lowerWorld.Position + PoseMath.Rotate(lowerWorld.Rotation, lowerNear)) * 0.5f)),
            Lower = MathF.Max(0.01f, Vector3.Distance(
                (upperWorld.Position + PoseMath.Rotate(upperWorld.Rotation, upperFar) + lowerWorld.Position + PoseMath.Rotate(lowerWorld.Rotation, lowerNear)) * 0.5f,
                lowerWorld.Position + PoseMath.Rotate(lowerWorld.Rotation, lowerFar))),
            UpperPart = MakeSegment(rr, upperWorld, upperNear, upperFar),
            LowerPart = MakeSegment(rr, lowerWorld, lowerNear, lowerFar),
            UpperIndex = Count,
            LowerIndex = Count + 1,
        };
        _limbs.Add(limb);
        Count += 2;
        return (limb.UpperIndex, limb.LowerIndex);
    }

    // The bent shape stores root-relative so turning the character turns the bend with it.
    // Length is not stored: it is read off the live solve, see Place.
    private static Segment MakeSegment(Quaternion rootRot, PartPose world, Vector3 near, Vector3 far) => new()
    {
        RelRot = Quaternion.Normalize(Quaternion.Inverse(rootRot) * world.Rotation),
        LocalStart = near,
        LocalDir = SafeNormal(far - near, Vector3.UnitY),
    };

    /// <summary>
    /// Fills <paramref name="output"/> at the indices <see cref="AddRigid"/> and
    /// <see cref="AddLimb"/> returned. Deterministic and allocation-free.
    /// </summary>
    public void Solve(in PoseData p, PartPose[] output)
    {
        for (var i = 0; i < _rigid.Count; i++)
        {
            var r = _rigid[i];
            var (fp, fr) = Frame(r.Frame, in p);
            output[_rigidIndex[i]] = new PartPose(fp + PoseMath.Rotate(fr, r.LocalPos), Quaternion.Normalize(fr * r.LocalRot));
        }

        foreach (var limb in _limbs)
        {
            var (rp, rr) = Frame(limb.Leg ? BodyFrame.Pelvis : BodyFrame.Chest, in p);
            var (tp, tr) = Frame(limb.Leg ? BodyFrame.Feet : limb.Side == LimbSide.Left ? BodyFrame.LeftHand : BodyFrame.RightHand, in p);
            var root = rp + PoseMath.Rotate(rr, limb.RootOffset);
            var target = tp + PoseMath.Rotate(tr, limb.TargetOffset);

            // The pole only picks the bend plane; the solve keeps both bone lengths fixed.
            var elbow = PoseMath.TwoBone(root, target, limb.Upper, limb.Lower, Pole(in limb, in p));
            // The hand sits exactly one lower length from the elbow, so an unreachable target
            // leaves the hand short of it rather than stretching the bone.
            var hand = elbow + SafeNormal(target - elbow, target - root) * limb.Lower;
            output[limb.UpperIndex] = Place(in limb.UpperPart, rr, root, elbow);
            output[limb.LowerIndex] = Place(in limb.LowerPart, rr, elbow, hand);
        }
    }

    // Relative rotation, then aim the captured direction at the segment - never by length,
    // so the authored length survives unchanged (see Segment.LocalDir).
    private static PartPose Place(in Segment s, Quaternion rootRot, Vector3 from, Vector3 to)
    {
        var rot = Quaternion.Normalize(rootRot * s.RelRot);
        var aim = Quaternion.Normalize(PoseMath.FromTo(PoseMath.Rotate(rot, s.LocalDir), to - from) * rot);
        // The near end is placed at the start point, so the part's pivot offset is undone in the
        // aimed rotation.
        return new PartPose(from - PoseMath.Rotate(aim, s.LocalStart), aim);
    }

    /// <summary>Where the knee/elbow should be pointing: behind the wrist, or in front of the foot.</summary>
    private Vector3 Pole(in Limb l, in PoseData p)
    {
        if (l.Leg)
            return PelvisForward(in p) + Right(p.PelvisRot, _pelvisRightLocal) * ((sbyte)l.Side * 0.15f);

        var right = PoseMath.Rotate(p.ChestRot, _chestRightLocal);
        var up = PoseMath.Rotate(p.ChestRot, _chestUpLocal);
        // Biased outward: keeping the elbow away from the ribs is what makes it read as an
        // elbow instead of a straight arm hidden under the chest.
        var outward = Vector3.Cross(right, up);
        return -up + right * ((sbyte)l.Side * 0.35f) - outward * 0.3f;
    }

    private static Vector3 Right(Quaternion rot, Vector3 local) => PoseMath.Rotate(rot, local);

    /// <summary>
    /// Horizontal facing of the lower half, independent of the chest, taken from the
    /// pelvis's own right axis. When that axis gives no horizontal direction it falls back
    /// to the head's flat facing.
    /// </summary>
    private Vector3 PelvisForward(in PoseData p)
    {
        // Right crossed with world up gives a horizontal forward; zeroing Y then only removes
        // rounding.
        var forward = Vector3.Cross(Right(p.PelvisRot, _pelvisRightLocal), Vector3.UnitY);
        forward.Y = 0f;
        return SafeNormal(forward, PoseMath.FlatForward(p.HeadRot));
    }

    /// <summary>
    /// World frame of a tracked point. The feet take their position from the pose and their
    /// rotation from the pelvis's facing.
    /// </summary>
    private (Vector3 Pos, Quaternion Rot) Frame(BodyFrame f, in PoseData p) => f switch
    {
        BodyFrame.Head => (p.HeadPos, p.HeadRot),
        BodyFrame.Chest => (p.ChestPos, p.ChestRot),
        BodyFrame.Pelvis => (p.PelvisPos, p.PelvisRot),
        BodyFrame.LeftHand => (p.LeftHandPos, p.LeftHandRot),
        BodyFrame.RightHand => (p.RightHandPos, p.RightHandRot),
        _ => (p.FeetPos, PoseMath.LookRotation(PelvisForward(in p), Vector3.UnitY)),
    };

    private static Vector3 SafeNormal(Vector3 v, Vector3 fallback)
        => v.LengthSquared() > 1e-10f
            ? Vector3.Normalize(v)
            : fallback.LengthSquared() > 1e-10f ? Vector3.Normalize(fallback) : Vector3.UnitY;

    private struct Rigid
    {
        public BodyFrame Frame;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
    }

    private struct Limb
    {
        public bool Leg;
        public LimbSide Side;
        public Vector3 RootOffset, TargetOffset;
        public float Upper, Lower;
        public Segment UpperPart, LowerPart;
        public int UpperIndex, LowerIndex;
    }

    private struct Segment
    {
        /// <summary>World rotation relative to the root frame, which is what makes a bend persist.</summary>
        public Quaternion RelRot;
        public Vector3 LocalStart;
        /// <summary>
        /// Unit direction from the near end to the far end, in the part's own space.
        /// </summary>
        public Vector3 LocalDir;
    }
}
