/*
 * Item sync messages. ItemStatesMsg batches each item's id, flags, position and packed rotation
 * under one owner and time. The small structs carry an owner change, a despawn or a player shot,
 * and each Read mirrors its Write.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BrutalistickMP.Core;

public sealed class ItemStatesMsg
{
    public ulong Owner;
    public float Time;
    public List<ItemState> Items = new();
    /// <summary>
    /// Per item: a 4-byte id, 1 flags byte, 12 bytes of position and 7 of packed rotation, 24 bytes
    /// in all. For example, 10 items add 240 bytes after the owner, time and count fields.
    /// </summary>
    public const int BytesPerItem = 4 + 1 + 12 + 7;   // id + flags + pos + packed rot

    public void Write(PacketWriter w)
    {
        w.WriteULong(Owner); w.WriteFloat(Time);
        // The item count is one byte, so a batch can carry at most 255 items.
        w.WriteByte((byte)Items.Count);
        foreach (var it in Items)
        {
            w.WriteUInt(it.Id); w.WriteByte((byte)it.Flags);
            w.WriteVector3(it.Position); QuaternionPacking.Write(w, it.Rotation);
        }
    }
    public static ItemStatesMsg Read(ref PacketReader r)
    {
        // Owner and time are read before the count, matching Write. The list starts empty from its
        // field initializer and is filled in place.
        var m = new ItemStatesMsg { Owner = r.ReadULong(), Time = r.ReadFloat() };
        int n = r.ReadByte();
        for (int i = 0; i < n; i++)
            m.Items.Add(new ItemState
            {
                Id = r.ReadUInt(), Flags = (ItemFlags)r.ReadByte(),
                Position = r.ReadVector3(), Rotation = QuaternionPacking.Read(ref r),
            });
        return m;
    }
}

public struct ItemOwnerMsg
{
    public uint Id;
    public ulong Owner;
    public void Write(PacketWriter w) { w.WriteUInt(Id); w.WriteULong(Owner); }
    public static ItemOwnerMsg Read(ref PacketReader r)
        => new() { Id = r.ReadUInt(), Owner = r.ReadULong() };
}

public struct ItemDespawnMsg
{
    public uint Id;
    public void Write(PacketWriter w) => w.WriteUInt(Id);
    public static ItemDespawnMsg Read(ref PacketReader r) => new() { Id = r.ReadUInt() };
}

public struct PlayerShotMsg
{
    public ulong Shooter;
    public uint ItemId;
    public Vector3 Origin, Direction;
    public float Speed;

    public void Write(PacketWriter w)
    {
        w.WriteULong(Shooter); w.WriteUInt(ItemId);
        w.WriteVector3(Origin); w.WriteVector3(Direction); w.WriteFloat(Speed);
    }
    public static PlayerShotMsg Read(ref PacketReader r) => new()
    {
        Shooter = r.ReadULong(), ItemId = r.ReadUInt(),
        Origin = r.ReadVector3(), Direction = r.ReadVector3(), Speed = r.ReadFloat(),
    };
}
