/*
 * Pose sync. PoseData holds tracked positions and rotations and writes each position followed by
 * its rotation, ending with the feet position, which has no rotation. PoseMsg wraps one PoseData
 * with an owner, a sequence number, a time and a scene hash, and writes those header fields before
 * the pose. Lerp blends two poses field by field.
 */
using System.Numerics;

namespace BrutalistickMP.Core;

/// One frame of a player's tracked head, hands, chest, pelvis and feet.
public struct PoseData
{
    public Vector3 HeadPos, LeftHandPos, RightHandPos, ChestPos, PelvisPos, FeetPos;
    public Quaternion HeadRot, LeftHandRot, RightHandRot, ChestRot, PelvisRot;

    public void Write(PacketWriter w)
    {
        // Rotations use the writer's full quaternion form, not QuaternionPacking, so a pose costs
        // more bytes than a packed form would.
        w.WriteVector3(HeadPos); w.WriteQuaternion(HeadRot);
        w.WriteVector3(LeftHandPos); w.WriteQuaternion(LeftHandRot);
        w.WriteVector3(RightHandPos); w.WriteQuaternion(RightHandRot);
        w.WriteVector3(ChestPos); w.WriteQuaternion(ChestRot);
        w.WriteVector3(PelvisPos); w.WriteQuaternion(PelvisRot);
        w.WriteVector3(FeetPos);
    }
    public static PoseData Read(ref PacketReader r) => new()
    {
        HeadPos = r.ReadVector3(), HeadRot = r.ReadQuaternion(),
        LeftHandPos = r.ReadVector3(), LeftHandRot = r.ReadQuaternion(),
        RightHandPos = r.ReadVector3(), RightHandRot = r.ReadQuaternion(),
        ChestPos = r.ReadVector3(), ChestRot = r.ReadQuaternion(),
        PelvisPos = r.ReadVector3(), PelvisRot = r.ReadQuaternion(),
        FeetPos = r.ReadVector3(),
    };

    /// <summary>
    /// Positions blend linearly and rotations by Slerp. For example, t = 0 returns a's values, t =
    /// 1 returns b's, and t = 0.5 puts each position midway between the two samples.
    /// </summary>
    public static PoseData Lerp(in PoseData a, in PoseData b, float t) => new()
    {
        HeadPos = Vector3.Lerp(a.HeadPos, b.HeadPos, t),
        HeadRot = Quaternion.Slerp(a.HeadRot, b.HeadRot, t),
        LeftHandPos = Vector3.Lerp(a.LeftHandPos, b.LeftHandPos, t),
        LeftHandRot = Quaternion.Slerp(a.LeftHandRot, b.LeftHandRot, t),
        RightHandPos = Vector3.Lerp(a.RightHandPos, b.RightHandPos, t),
        RightHandRot = Quaternion.Slerp(a.RightHandRot, b.RightHandRot, t),
        ChestPos = Vector3.Lerp(a.ChestPos, b.ChestPos, t),
        ChestRot = Quaternion.Slerp(a.ChestRot, b.ChestRot, t),
        PelvisPos = Vector3.Lerp(a.PelvisPos, b.PelvisPos, t),
        PelvisRot = Quaternion.Slerp(a.PelvisRot, b.PelvisRot, t),
        FeetPos = Vector3.Lerp(a.FeetPos, b.FeetPos, t),
    };
}

public struct PoseMsg
{
    public ulong Owner;
    public uint Sequence;
    public float Time;
    public int SceneHash;
    public PoseData Pose;

    public void Write(PacketWriter w)
    {
        w.WriteULong(Owner);
        w.WriteUInt(Sequence);
        w.WriteFloat(Time);
        w.WriteInt(SceneHash);
        // The pose is nested last, so PoseMsg.Read reads Owner, Sequence, Time and SceneHash
        // before calling PoseData.Read.
        Pose.Write(w);
    }
    public static PoseMsg Read(ref PacketReader r) => new()
    {
        Owner = r.ReadULong(), Sequence = r.ReadUInt(), Time = r.ReadFloat(),
        SceneHash = r.ReadInt(), Pose = PoseData.Read(ref r),
    };
}
