/*
 * Wire structs for slicing an enemy part, grabbing an enemy and sending hand poses. Each Write
 * emits its fields in a fixed order and the matching static Read takes them back in that same
 * order, so any added or reordered field must change in both places together.
 */
using System.Numerics;

namespace BrutalistickMP.Core;

public struct EnemySliceMsg
{
    public ushort NetId;
    public string PartPath;
    public Vector3 LocalPlaneNormal, LocalPlanePoint, LocalHitPoint, WorldVelocity;
    public string ConnectedPath;
    public float ReEnableCollisionDistance;

    public void Write(PacketWriter w)
    {
        // NetId leads as a ushort, followed by the part path string, and the later fixed-size
        // fields follow in the order Read expects.
        w.WriteUShort(NetId); w.WriteString(PartPath);
        w.WriteVector3(LocalPlaneNormal); w.WriteVector3(LocalPlanePoint);
        w.WriteVector3(LocalHitPoint); w.WriteVector3(WorldVelocity);
        w.WriteString(ConnectedPath); w.WriteFloat(ReEnableCollisionDistance);
    }
    /// <summary>
    /// Read relies on object-initializer assignments running left to right, so the assignments here
    /// must keep the same order as the calls in Write.
    /// </summary>
    public static EnemySliceMsg Read(ref PacketReader r) => new()
    {
        NetId = r.ReadUShort(), PartPath = r.ReadString(),
        LocalPlaneNormal = r.ReadVector3(), LocalPlanePoint = r.ReadVector3(),
        LocalHitPoint = r.ReadVector3(), WorldVelocity = r.ReadVector3(),
        ConnectedPath = r.ReadString(), ReEnableCollisionDistance = r.ReadFloat(),
    };
}

public struct EnemyGrabMsg
{
    public ushort NetId;
    public string PartPath;
    public bool LeftHand, Grabbing;
    public Vector3 LocalAnchor, ControllerOffset;

    public void Write(PacketWriter w)
    {
        w.WriteUShort(NetId); w.WriteString(PartPath);
        w.WriteBool(LeftHand); w.WriteBool(Grabbing);
        w.WriteVector3(LocalAnchor); w.WriteVector3(ControllerOffset);
    }
    public static EnemyGrabMsg Read(ref PacketReader r) => new()
    {
        NetId = r.ReadUShort(), PartPath = r.ReadString(),
        LeftHand = r.ReadBool(), Grabbing = r.ReadBool(),
        LocalAnchor = r.ReadVector3(), ControllerOffset = r.ReadVector3(),
    };
}

public struct GrabHandsMsg
{
    public float Time;
    public Vector3 LeftPos, RightPos;
    public Quaternion LeftRot, RightRot;

    public void Write(PacketWriter w)
    {
        w.WriteFloat(Time);
        // Hand rotations go through QuaternionPacking at 7 bytes each, while positions stay full
        // Vector3 values, so Read must call QuaternionPacking.Read at exactly these points.
        w.WriteVector3(LeftPos); QuaternionPacking.Write(w, LeftRot);
        w.WriteVector3(RightPos); QuaternionPacking.Write(w, RightRot);
    }
    public static GrabHandsMsg Read(ref PacketReader r) => new()
    {
        Time = r.ReadFloat(),
        LeftPos = r.ReadVector3(), LeftRot = QuaternionPacking.Read(ref r),
        RightPos = r.ReadVector3(), RightRot = QuaternionPacking.Read(ref r),
    };
}
