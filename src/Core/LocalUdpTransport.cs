/*
 * Implements the transport on loopback UDP. Each slot binds its own port, and slots, ports and
 * peer ids convert into each other by fixed offsets, so sending and receiving need no connection
 * state. Accept and Close do nothing, and the reliable flag is not used.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace BrutalistickMP.Core;

/// UDP on loopback with a fixed port per game slot, so several game instances
/// on one machine can find each other. Peer ids are 1000 + slot.
public sealed class LocalUdpTransport : ITransport, IDisposable
{
    public const int BasePort = 27900;
    public const ulong IdBase = 1000;
    public const int MaxSlots = 4;

    private readonly Socket _socket;
    private readonly int _slot;
    private readonly List<ulong> _candidates = new();
    private EndPoint _from = new IPEndPoint(IPAddress.Loopback, 0);

    public LocalUdpTransport(int slot)
    {
        // Slots run from 1 to 4. For example, slot 2 binds port 27902, gets id 1002 and lists
        // 1001, 1003 and 1004 as its candidates.
        if (slot < 1 || slot > MaxSlots) throw new ArgumentOutOfRangeException(nameof(slot));
        _slot = slot;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        { Blocking = false };
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, BasePort + slot));
        for (int i = 1; i <= MaxSlots; i++)
            if (i != slot) _candidates.Add(IdBase + (ulong)i);
    }

    public ulong LocalId => IdBase + (ulong)_slot;
    public string LocalName => $"Local{_slot}";

    public IReadOnlyList<ulong> GetCandidates() => _candidates;
    public string GetName(ulong id) => $"Local{id - IdBase}";

    public bool Send(ulong to, byte[] data, int length, bool reliable)
    {
        // Only ids 1001 through 1004 map to a port; any other id returns false without sending.
        if (to <= IdBase || to > IdBase + MaxSlots) return false;
        try
        {
            _socket.SendTo(data, 0, length, SocketFlags.None,
                new IPEndPoint(IPAddress.Loopback, BasePort + (int)(to - IdBase)));
            return true;
        }
        catch (SocketException) { return false; }
    }

    public bool TryReceive(byte[] buffer, out int length, out ulong from)
    {
        length = 0;
        from = 0;
        // The socket is non-blocking, so Available gates each receive. A receive that throws is
        // skipped and the loop checks for another datagram.
        while (_socket.Available > 0)
        {
            try { length = _socket.ReceiveFrom(buffer, ref _from); }
            catch (SocketException) { continue; }
            int port = ((IPEndPoint)_from).Port;
            // The sender's id is rebuilt from its source port, so a datagram from port 27903
            // reports id 1003.
            from = IdBase + (ulong)(port - BasePort);
            return true;
        }
        return false;
    }

    public void Accept(ulong id) { }
    public void Close(ulong id) { }

    public void Dispose() => _socket.Dispose();
}
