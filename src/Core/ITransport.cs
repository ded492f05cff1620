/*
 * Abstracts the network layer that Session runs over: local identity, candidate discovery, peer
 * names, sending and polling packets, and accepting or closing peers.
 */
using System.Collections.Generic;

namespace BrutalistickMP.Core;

public interface ITransport
{
    ulong LocalId { get; }
    string LocalName { get; }
    IReadOnlyList<ulong> GetCandidates();
    string GetName(ulong id);
    bool Send(ulong to, byte[] data, int length, bool reliable);
    bool TryReceive(byte[] buffer, out int length, out ulong from);
    void Accept(ulong id);
    void Close(ulong id);
}
