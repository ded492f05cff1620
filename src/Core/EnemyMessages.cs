namespace BrutalistickMP.Core;

/// <summary>
/// A replicated enemy: everything the client needs to *build* it, sent once per enemy.
/// Per-frame pose data is <see cref="EnemyStatesMsg"/> keyed by <see cref="NetId"/> - the
/// rig never goes over again, only its bones' poses do.
/// </summary>
public sealed class EnemySpawnMsg
{
    public ushort NetId;
    public EnemyTemplate Template;
    public int EnemNum;
    public int Seed;

    public byte PrefabKind;
    public ushort PrefabIndex;
    public string ScenePath = "";
    public int LookHash;
    public string[] Bones = [];

    public void Write(PacketWriter w)
    {
        w.WriteUShort(NetId);
        w.WriteByte((byte)Template);
        w.WriteInt(EnemNum);
        w.WriteInt(Seed);
        w.WriteByte(PrefabKind);
        w.WriteUShort(PrefabIndex);
        w.WriteString(ScenePath);
        w.WriteInt(LookHash);
        // Counts are written as single bytes, so more than 255 bones wraps and the reader builds
        // the wrong count.
        w.WriteByte((byte)Bones.Length);
        foreach (var b in Bones)
            w.WriteString(b);
    }

    public static EnemySpawnMsg Read(ref PacketReader r)
    {
        var m = new EnemySpawnMsg
        {
            NetId = r.ReadUShort(),
            Template = (EnemyTemplate)r.ReadByte(),
            EnemNum = r.ReadInt(),
            Seed = r.ReadInt(),
            PrefabKind = r.ReadByte(),
            PrefabIndex = r.ReadUShort(),
            ScenePath = r.ReadString(),
            LookHash = r.ReadInt(),
        };
        // Order here must match Write field for field; the format carries no tags or version.
        var bones = new string[r.ReadByte()];
        for (var i = 0; i < bones.Length; i++)
            bones[i] = r.ReadString();
        m.Bones = bones;
        return m;
    }
}

public sealed class EnemyState
{
    public ushort NetId;
    public EnemyFlags Flags;
    /// <summary>
    /// Position, rotation and active flag per bone; scale is not sent.
    /// </summary>
    public BonePose[] Bones = [];
}

/// <summary>
/// Each bone is one 13-byte record: its position as three millimetre offsets from the
/// enemy's first bone, and a rotation packed by <see cref="QuaternionPacking"/>. Active flags
/// go in one bitmask byte per eight bones.
/// </summary>
public sealed class EnemyStatesMsg
{
    /// <summary>
    /// One unit is a millimetre, so an offset reaches ±<see cref="MaxOffset"/> metres from
    /// the enemy's origin.
    /// </summary>
    public const float PositionScale = 1000f;
    public const float MaxOffset = 32.767f;

    public float Time;
    public List<EnemyState> Enemies = [];

    public static int SizeOf(EnemyState e)
        => 16 + (e.Bones.Length + 7) / 8 + e.Bones.Length * 13;

    public void Write(PacketWriter w)
    {
        w.WriteFloat(Time);
        // More than 255 enemies wrap the byte count, so a caller must split larger lists across
        // messages.
        w.WriteByte((byte)Enemies.Count);
        foreach (var e in Enemies)
        {
            w.WriteUShort(e.NetId);
            w.WriteByte((byte)e.Flags);
            w.WriteByte((byte)e.Bones.Length);

            // One position, every offset relative to it: bodies are a few meters around their
            // own pivot, so this is what makes millimetre resolution fit in two bytes instead
            // of the twelve a full position costs for every bone.
            var origin = e.Bones.Length > 0 ? e.Bones[0].Position : System.Numerics.Vector3.Zero;
            w.WriteVector3(origin);

            for (var i = 0; i < e.Bones.Length; i += 8)
            {
                byte mask = 0;
                // The last mask byte is partial; its unused high bits stay zero.
                for (var j = 0; j < 8 && i + j < e.Bones.Length; j++)
                    if (e.Bones[i + j].Active) mask |= (byte)(1 << j);
                w.WriteByte(mask);
            }
            foreach (var b in e.Bones)
            {
                var off = b.Position - origin;
                // Offsets travel as signed shorts in ushort slots; unchecked keeps negative values
                // as their two's-complement bits.
                w.WriteUShort(unchecked((ushort)Quantize(off.X)));
                w.WriteUShort(unchecked((ushort)Quantize(off.Y)));
                w.WriteUShort(unchecked((ushort)Quantize(off.Z)));
                QuaternionPacking.Write(w, b.Rotation);
            }
        }
    }

    public static EnemyStatesMsg Read(ref PacketReader r)
    {
        var m = new EnemyStatesMsg { Time = r.ReadFloat() };
        var count = r.ReadByte();
        for (var n = 0; n < count; n++)
        {
            var e = new EnemyState { NetId = r.ReadUShort(), Flags = (EnemyFlags)r.ReadByte() };
            var bones = new BonePose[r.ReadByte()];
            var origin = r.ReadVector3();
            for (var i = 0; i < bones.Length; i += 8)
            {
                var mask = r.ReadByte();
                for (var j = 0; j < 8 && i + j < bones.Length; j++)
                    bones[i + j].Active = (mask & (1 << j)) != 0;
            }
            for (var i = 0; i < bones.Length; i++)
            {
                var off = new System.Numerics.Vector3(
                    (short)r.ReadUShort(), (short)r.ReadUShort(), (short)r.ReadUShort()) / PositionScale;
                bones[i].Position = origin + off;
                bones[i].Rotation = QuaternionPacking.Read(ref r);
            }
            e.Bones = bones;
            m.Enemies.Add(e);
        }
        return m;
    }

    private static short Quantize(float v)
        => (short)Math.Clamp(MathF.Round(v * PositionScale), short.MinValue, short.MaxValue);
}
