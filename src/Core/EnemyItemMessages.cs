/*
 * Wire structs for enemy despawns and deaths, wave counters, damage, bullets, impulses, enemy
 * shots, hits on the player and item spawns. Each type pairs an instance Write with a static Read
 * that takes the fields back in the same order. Enum fields travel as single bytes and are cast
 * back with no range check. Some rotations are sent as full quaternions and others in the 7-byte
 * packed form.
 */
using System.Numerics;

namespace BrutalistickMP.Core;

public struct EnemyDespawnMsg
{
    public ushort NetId;
    public void Write(PacketWriter w) => w.WriteUShort(NetId);
    public static EnemyDespawnMsg Read(ref PacketReader r) => new() { NetId = r.ReadUShort() };
}
public struct EnemyDiedMsg
{
    public ushort NetId;
    /// <summary>
    /// Cause is an opaque byte on the wire; nothing here interprets it.
    /// </summary>
    public byte Cause;
    public void Write(PacketWriter w) { w.WriteUShort(NetId); w.WriteByte(Cause); }
    public static EnemyDiedMsg Read(ref PacketReader r) => new()
    { NetId = r.ReadUShort(), Cause = r.ReadByte() };
}

public struct WaveStateMsg
{
    /// <summary>
    /// Six kill counters go out as ints, followed by one bool. Read takes them in the same
    /// sequence, so a reordered counter would land in another field without any error.
    /// </summary>
    public int Kills, BallisticKills, HeadshotKills, MeleeKills,
        DecapitationKills, DismemberKills;
    public bool AllBreachEnemiesKilled;

    public void Write(PacketWriter w)
    {
        w.WriteInt(Kills); w.WriteInt(BallisticKills); w.WriteInt(HeadshotKills);
        w.WriteInt(MeleeKills); w.WriteInt(DecapitationKills);
        w.WriteInt(DismemberKills); w.WriteBool(AllBreachEnemiesKilled);
    }
    public static WaveStateMsg Read(ref PacketReader r) => new()
    {
        Kills = r.ReadInt(),
        BallisticKills = r.ReadInt(),
        HeadshotKills = r.ReadInt(),
        MeleeKills = r.ReadInt(),
        DecapitationKills = r.ReadInt(),
        DismemberKills = r.ReadInt(),
        AllBreachEnemiesKilled = r.ReadBool(),
    };
}

public struct EnemyDamageMsg
{
    public ushort NetId;
    public string BridgePath;
    /// <summary>
    /// DamageType is a raw byte here, unlike the enum-typed Event and Kind fields of the bullet and
    /// player-hit messages.
    /// </summary>
    public byte DamageType;
    public float Amount;
    public float ConsciousnessAmount;
    public string Region;
    public bool ThroatSlit;

    public void Write(PacketWriter w)
    {
        // BridgePath sits near the front and Region near the end, with the fixed-size fields
        // between them in the order Read expects.
        w.WriteUShort(NetId); w.WriteString(BridgePath); w.WriteByte(DamageType);
        w.WriteFloat(Amount); w.WriteFloat(ConsciousnessAmount);
        w.WriteString(Region); w.WriteBool(ThroatSlit);
    }
    public static EnemyDamageMsg Read(ref PacketReader r) => new()
    {
        NetId = r.ReadUShort(), BridgePath = r.ReadString(), DamageType = r.ReadByte(),
        Amount = r.ReadFloat(), ConsciousnessAmount = r.ReadFloat(),
        Region = r.ReadString(), ThroatSlit = r.ReadBool(),
    };
}

public struct EnemyBulletMsg
{
    public ushort NetId;
    public string BridgePath;
    public BulletEvent Event;
    public float Damage;
    public string Caliber;
    public Vector3 LocalPosition, LocalDirection, LocalNormal;
    public float Gore, Force;

    public void Write(PacketWriter w)
    {
        // The BulletEvent value is narrowed to one byte, so its values must fit in 0 to 255 for
        // Read to restore them.
        w.WriteUShort(NetId); w.WriteString(BridgePath); w.WriteByte((byte)Event);
        w.WriteFloat(Damage); w.WriteString(Caliber);
        w.WriteVector3(LocalPosition); w.WriteVector3(LocalDirection); w.WriteVector3(LocalNormal);
        w.WriteFloat(Gore); w.WriteFloat(Force);
    }
    public static EnemyBulletMsg Read(ref PacketReader r) => new()
    {
        NetId = r.ReadUShort(), BridgePath = r.ReadString(), Event = (BulletEvent)r.ReadByte(),
        Damage = r.ReadFloat(), Caliber = r.ReadString(),
        LocalPosition = r.ReadVector3(), LocalDirection = r.ReadVector3(), LocalNormal = r.ReadVector3(),
        Gore = r.ReadFloat(), Force = r.ReadFloat(),
    };
}

public struct EnemyImpulseMsg
{
    public ushort NetId;
    public string BonePath;
    public Vector3 LocalPoint, Impulse;

    public void Write(PacketWriter w)
    {
        w.WriteUShort(NetId); w.WriteString(BonePath);
        w.WriteVector3(LocalPoint); w.WriteVector3(Impulse);
    }
    public static EnemyImpulseMsg Read(ref PacketReader r) => new()
    {
        NetId = r.ReadUShort(), BonePath = r.ReadString(),
        LocalPoint = r.ReadVector3(), Impulse = r.ReadVector3(),
    };
}

public struct EnemyShotMsg
{
    public ushort NetId;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;

    public void Write(PacketWriter w)
    {
        w.WriteUShort(NetId); w.WriteVector3(Position);
        // Rotation uses the writer's full quaternion form, unlike ItemSpawnMsg, which packs its
        // rotation.
        w.WriteQuaternion(Rotation); w.WriteVector3(Velocity);
    }
    public static EnemyShotMsg Read(ref PacketReader r) => new()
    {
        NetId = r.ReadUShort(), Position = r.ReadVector3(),
        Rotation = r.ReadQuaternion(), Velocity = r.ReadVector3(),
    };
}

public struct PlayerHitMsg
{
    public PlayerHitKind Kind;
    public float Damage;
    public Vector3 Point;
    public Vector3 Force;

    public void Write(PacketWriter w)
    {
        // Kind goes out as a byte and is followed by damage, point and force. This matches
        // PvpHitMsg's order, without the two player ids and with a force in place of a normal.
        w.WriteByte((byte)Kind); w.WriteFloat(Damage); w.WriteVector3(Point); w.WriteVector3(Force);
    }
    public static PlayerHitMsg Read(ref PacketReader r) => new()
    {
        Kind = (PlayerHitKind)r.ReadByte(), Damage = r.ReadFloat(),
        Point = r.ReadVector3(), Force = r.ReadVector3(),
    };
}

/// <summary>
/// This is a class rather than a struct, so the field initializers run, and Key starts as an empty
/// string on a newly constructed instance.
/// </summary>
public sealed class ItemSpawnMsg
{
    public uint Id;
    public ulong Owner;
    public int SceneHash;
    public ItemTemplate Template;
    public string Key = "";
    public Vector3 Position;
    public Quaternion Rotation;

    public void Write(PacketWriter w)
    {
        w.WriteUInt(Id); w.WriteULong(Owner); w.WriteInt(SceneHash);
        // Template is narrowed to a byte, so ItemTemplate values above 255 would not round-trip.
        w.WriteByte((byte)Template); w.WriteString(Key);
        // Rotation is packed to 7 bytes after Position, and Read unpacks it at the same point.
        w.WriteVector3(Position); QuaternionPacking.Write(w, Rotation);
    }
    public static ItemSpawnMsg Read(ref PacketReader r) => new()
    {
        Id = r.ReadUInt(), Owner = r.ReadULong(), SceneHash = r.ReadInt(),
        Template = (ItemTemplate)r.ReadByte(), Key = r.ReadString(),
        Position = r.ReadVector3(), Rotation = QuaternionPacking.Read(ref r),
    };
}
