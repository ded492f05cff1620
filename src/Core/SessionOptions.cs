namespace BrutalistickMP.Core;

/// <summary>
/// Everything <see cref="Session"/> can be tuned by. Times are in seconds of the clock passed to
/// <see cref="Session.Tick"/>.
/// </summary>
public sealed class SessionOptions
{
    /// <summary>Join the first host heard that has room, without being asked.</summary>
    public bool AutoJoin = true;
    /// <summary>Players in a session we host, counting ourselves.</summary>
    public int MaxPlayers = 4;

    /// <summary>How often a host or a player looking for one greets the candidates.</summary>
    public double HelloInterval = 1.0;
    /// <summary>How often direct peers are pinged for their round trip.</summary>
    public double PingInterval = 1.0;
    /// <summary>A direct peer not heard from for this long is dropped.</summary>
    public double Timeout = 10.0;
    /// <summary>A host that stops greeting us leaves the list after this long.</summary>
    public double HostListExpiry = 5.0;

    /// <summary>Join requests sent before giving up on a host that doesn't answer.</summary>
    public int JoinAttempts = 5;
    public double JoinRetryInterval = 1.0;
    /// <summary>How long auto-join leaves alone a host that denied or ignored us.</summary>
    public double RejoinCooldown = 30.0;
}
