/*
 * Writes and parses the 4-byte header that opens each packet.
 */
using System;

namespace BrutalistickMP.Core;

/// Wire format: every packet starts with Magic plus the protocol version and
/// the message type.
public static class Protocol
{
    public const byte Magic0 = (byte)'B';
    public const byte Magic1 = (byte)'M';
    public const byte Version = 4;
    public const int HeaderSize = 4;

    public static void WriteHeader(PacketWriter w, MsgType type)
    {
        // Reset comes first so that the header always starts at offset 0 of a fresh packet.
        w.Reset();
        w.WriteByte(Magic0);
        w.WriteByte(Magic1);
        w.WriteByte(Version);
        w.WriteByte((byte)type);
    }

    public static bool TryReadHeader(ReadOnlySpan<byte> data, out byte version, out MsgType type)
    {
        version = 0;
        type = 0;
        // Only the length and the two magic bytes are checked here; the version is handed back for
        // the caller to compare with Version.
        if (data.Length < HeaderSize || data[0] != Magic0 || data[1] != Magic1) return false;
        version = data[2];
        type = (MsgType)data[3];
        return true;
    }
}
