/*
 * Reports one player hitting another: the attacker and target ids, a hit kind narrowed to one
 * byte, the damage, and the hit point and normal, all read back in write order.
 */
using System.Numerics;

namespace BrutalistickMP.Core;

public struct PvpHitMsg
{
    public ulong Attacker;
    public ulong Target;
    public PvpHitKind Kind;
    public float Damage;
    public Vector3 Point;
    public Vector3 Normal;

    public void Write(PacketWriter w)
    {
        w.WriteULong(Attacker); w.WriteULong(Target);
        w.WriteByte((byte)Kind); w.WriteFloat(Damage);
        w.WriteVector3(Point); w.WriteVector3(Normal);
    }
    public static PvpHitMsg Read(ref PacketReader r) => new()
    {
        Attacker = r.ReadULong(), Target = r.ReadULong(),
        Kind = (PvpHitKind)r.ReadByte(), Damage = r.ReadFloat(),
        Point = r.ReadVector3(), Normal = r.ReadVector3(),
    };
}
