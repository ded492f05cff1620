using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace BrutalistickMP.Core;

/// <summary>
/// Reads back what <see cref="PacketWriter"/> wrote, in the same order. Anything that would run
/// past the end of the data throws <see cref="ProtocolException"/>, so a short packet is dropped
/// whole instead of being read as zeros.
/// </summary>
public ref struct PacketReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    public PacketReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _position = 0;
    }

    public int Remaining => _data.Length - _position;

    public byte ReadByte() => Take(1)[0];
    public bool ReadBool() => ReadByte() != 0;
    public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint ReadUInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public ulong ReadULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public float ReadFloat() => BitConverter.Int32BitsToSingle(ReadInt());

    public string ReadString()
    {
        int count = ReadUShort();
        return count == 0 ? "" : Encoding.UTF8.GetString(Take(count));
    }

    public Vector3 ReadVector3() => new(ReadFloat(), ReadFloat(), ReadFloat());
    public Quaternion ReadQuaternion() => new(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count > Remaining)
            throw new ProtocolException($"packet ends {count - Remaining} bytes early");
        var span = _data.Slice(_position, count);
        _position += count;
        return span;
    }
}
