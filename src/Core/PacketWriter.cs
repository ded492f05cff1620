using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace BrutalistickMP.Core;

/// <summary>
/// Builds one packet in a buffer that grows as needed. Everything is little-endian; a string is
/// its UTF-8 bytes behind a ushort length, and null is written as the empty string.
/// </summary>
public sealed class PacketWriter
{
    private byte[] _buffer;

    public PacketWriter(int capacity = 256)
    {
        _buffer = new byte[Math.Max(16, capacity)];
    }

    /// <summary>
    /// The whole backing array; only the first <see cref="Length"/> bytes are the packet.
    /// </summary>
    public byte[] Buffer => _buffer;
    public int Length { get; private set; }

    public void Reset() => Length = 0;

    public void WriteByte(byte value) => Take(1)[0] = value;
    public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);
    public void WriteUShort(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
    public void WriteInt(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
    public void WriteUInt(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
    public void WriteULong(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
    public void WriteFloat(float value) => WriteInt(BitConverter.SingleToInt32Bits(value));

    public void WriteString(string? value)
    {
        var count = Encoding.UTF8.GetByteCount(value ?? "");
        // The length travels as a ushort, so a longer string cannot be written.
        if (count > ushort.MaxValue) throw new ArgumentException("string too long for a packet", nameof(value));
        WriteUShort((ushort)count);
        Encoding.UTF8.GetBytes(value ?? "", Take(count));
    }

    public void WriteVector3(Vector3 v)
    {
        WriteFloat(v.X); WriteFloat(v.Y); WriteFloat(v.Z);
    }

    /// <summary>The full 16 bytes, x, y, z then w; <see cref="QuaternionPacking"/> is the small form.</summary>
    public void WriteQuaternion(Quaternion q)
    {
        WriteFloat(q.X); WriteFloat(q.Y); WriteFloat(q.Z); WriteFloat(q.W);
    }

    private Span<byte> Take(int count)
    {
        if (Length + count > _buffer.Length)
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        var span = _buffer.AsSpan(Length, count);
        Length += count;
        return span;
    }
}
