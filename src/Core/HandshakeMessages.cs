/*
 * Handshake messages. HelloMsg carries a role, a name and player counts. JoinAcceptMsg carries the
 * player list plus the host's scene name, and each is read back in write order.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BrutalistickMP.Core;

public struct HelloMsg
{
    public Role Role;
    public string Name;
    public byte PlayerCount;
    public byte MaxPlayers;

    public void Write(PacketWriter w)
    {
        w.WriteByte((byte)Role);
        w.WriteString(Name);
        w.WriteByte(PlayerCount);
        w.WriteByte(MaxPlayers);
    }
    public static HelloMsg Read(ref PacketReader r) => new()
    { Role = (Role)r.ReadByte(), Name = r.ReadString(), PlayerCount = r.ReadByte(), MaxPlayers = r.ReadByte() };
}

public readonly record struct PlayerEntry(ulong Id, string Name);

public struct JoinAcceptMsg
{
    public List<PlayerEntry> Players;
    public string HostScene;

    public void Write(PacketWriter w)
    {
        // The player count is written as one byte, so the list can round-trip at most 255 entries.
        w.WriteByte((byte)Players.Count);
        foreach (var p in Players) { w.WriteULong(p.Id); w.WriteString(p.Name); }
        w.WriteString(HostScene);
    }
    public static JoinAcceptMsg Read(ref PacketReader r)
    {
        int n = r.ReadByte();
        var players = new List<PlayerEntry>(n);
        // Id and name are read as arguments to one constructor call; arguments evaluate left to
        // right, so the ulong is consumed before the string, matching Write.
        for (int i = 0; i < n; i++) players.Add(new PlayerEntry(r.ReadULong(), r.ReadString()));
        return new JoinAcceptMsg { Players = players, HostScene = r.ReadString() };
    }
}
