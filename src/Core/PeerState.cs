namespace BrutalistickMP.Core;

/// <summary>
/// Another player in the session. On a client only the host is direct; everyone else is heard of
/// through the host.
/// </summary>
public sealed class PeerState
{
    public ulong Id;
    public string Name = "";
    /// <summary>Talked to directly; only direct peers are pinged and timed out.</summary>
    public bool Direct;
    /// <summary>Session time of the last packet from this peer.</summary>
    public double LastHeard;
    public double JoinedAt;
    /// <summary>Round trip of the last ping answered, in milliseconds; 0 until one is.</summary>
    public float RttMs;
}
