namespace BrutalistickMP.Core;

/// <summary>
/// A host heard greeting us, whether or not we can join it.
/// </summary>
public sealed class HostInfo
{
    public ulong Id;
    public string Name = "";
    public byte PlayerCount;
    public byte MaxPlayers;
    /// <summary>The protocol version its hello was written in.</summary>
    public byte Version;
    public double LastSeen;

    /// <summary>Only a host on our own protocol version can be joined.</summary>
    public bool Compatible => Version == Protocol.Version;
}
