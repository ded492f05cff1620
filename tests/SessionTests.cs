/*
 * Drives whole sessions over loopback UDP transports in one process. Each tick advances a
 * simulated clock by 0.05 s, so timeouts follow the number of ticks, while short real sleeps give
 * datagrams time to arrive. The tests cover discovery and auto-join, relay of poses through the
 * host, leaving and timing out, refusal by a full host or one on an older protocol, a host
 * restart, and a truncated packet. Peer records each transport for disposal and gathers every
 * session's log lines into one list, which some tests search.
 */
using System.Numerics;
using BrutalistickMP.Core;
using Xunit;

// LocalUdpTransport binds the fixed ports 27901-27904, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrutalistickMP.Tests;

/// <summary>
/// Sessions on real loopback transports in one process, ticked on a shared clock.
/// </summary>
public sealed class SessionTests : IDisposable
{
    private readonly List<LocalUdpTransport> _transports = new();
    private readonly List<Session> _sessions = new();
    private readonly List<string> _log = new();
    /// <summary>
    /// Simulated seconds shared by all sessions; only Until and Run move it forward.
    /// </summary>
    private double _now;

    /// <summary>
    /// The slot picks the transport. The tests show slot 2 named "Local2" and slot 3 logged as
    /// 1003.
    /// </summary>
    private Session Peer(int slot, bool autoJoin = true, int maxPlayers = 4)
    {
        var transport = new LocalUdpTransport(slot);
        _transports.Add(transport);
        var session = new Session(transport, new SessionOptions { AutoJoin = autoJoin, MaxPlayers = maxPlayers });
        session.Log += _log.Add;
        _sessions.Add(session);
        return session;
    }

    /// <summary>Ticks the given sessions (all by default) until the condition holds.</summary>
    private void Until(Func<bool> condition, params Session[] only)
    {
        // Ticking only some sessions keeps the rest silent. The timeout test relies on this to let
        // the host go quiet.
        var ticked = only.Length > 0 ? only : _sessions.ToArray();
        // A cap of 400 ticks, 20 simulated seconds, makes a condition that never holds fail the
        // assertion below instead of hanging.
        for (int i = 0; i < 400 && !condition(); i++)
        {
            _now += 0.05;
            foreach (var s in ticked) s.Tick(_now);
            // Each tick waits 2 ms of real time so the OS can deliver UDP datagrams sent during
            // it.
            Thread.Sleep(2);
        }
        Assert.True(condition());
    }

    private void Run(double seconds)
    {
        // Ticks every session for a fixed span with no condition. Run(1) makes about 20 ticks, one
        // more if float rounding leaves _now just short of the end.
        for (var end = _now + seconds; _now < end;)
        {
            _now += 0.05;
            foreach (var s in _sessions) s.Tick(_now);
            Thread.Sleep(2);
        }
    }

    /// <summary>A host and two clients that have heard of each other.</summary>
    private (Session Host, Session A, Session B) ThreePlayers()
    {
        var host = Peer(1);
        var a = Peer(2);
        var b = Peer(3);
        host.StartHosting();
        a.StartLooking();
        b.StartLooking();
        // Each client counts both the host and the other client, hence 2.
        Until(() => a.Peers.Count == 2 && b.Peers.Count == 2);
        return (host, a, b);
    }

    public void Dispose()
    {
        // Closing the sockets frees the fixed ports for the next test.
        foreach (var t in _transports) t.Dispose();
    }

    [Fact]
    public void HostingAndAutoJoin_GiveEveryoneTheRoster()
    {
        var host = Peer(1);
        var a = Peer(2);
        var b = Peer(3);
        var joined = new List<ulong>();
        var scenes = new List<string>();
        host.ClientJoined += joined.Add;
        b.HostSceneReceived += scenes.Add;

        host.SetCurrentScene("MainHub");
        host.StartHosting();
        a.StartLooking();
        // Letting a join first fixes the order that ClientJoined must report.
        Until(() => a.Role == Role.Client, host, a);
        b.StartLooking();
        Until(() => b.Role == Role.Client && a.Peers.ContainsKey(b.LocalId));

        Assert.Equal(Role.Host, host.Role);
        Assert.Equal(new[] { a.LocalId, b.LocalId }, joined);
        Assert.Equal(host.LocalId, b.HostId);
        // Only the link to the host is direct; the clients learn about each other through the
        // host.
        Assert.True(b.Peers[host.LocalId].Direct);
        Assert.False(b.Peers[a.LocalId].Direct);
        Assert.False(a.Peers[b.LocalId].Direct);
        Assert.Equal("Local2", b.Peers[a.LocalId].Name);
        // The scene was set before hosting, and a client joining later still receives it, exactly
        // once.
        Assert.Equal("MainHub", scenes.Single());
        Assert.True(host.IsConnected && a.IsConnected);
    }

    [Fact]
    public void PoseFromAClient_ReachesTheHostAndIsRelayedToTheOthers()
    {
        var (host, a, b) = ThreePlayers();

        var atHost = new List<PoseMsg>();
        var atB = new List<PoseMsg>();
        host.PoseReceived += atHost.Add;
        b.PoseReceived += atB.Add;
        a.SendPose(7, 1.5f, SceneHash.Of("Farmland"), new PoseData { HeadPos = new Vector3(1, 2, 3), HeadRot = Quaternion.Identity });
        // B has no direct link to A, so its copy can only come by way of the host.
        Until(() => atHost.Count > 0 && atB.Count > 0);

        Assert.Equal(a.LocalId, atB[0].Owner);
        Assert.Equal(7u, atB[0].Sequence);
        Assert.Equal(new Vector3(1, 2, 3), atB[0].Pose.HeadPos);
        Assert.Equal(SceneHash.Of("Farmland"), atHost[0].SceneHash);
    }

    [Fact]
    public void Leaving_IsToldToTheHostAndTheOtherClients()
    {
        var (host, a, b) = ThreePlayers();

        var left = new List<(ulong, string)>();
        host.PeerLeft += (p, reason) => left.Add((p.Id, reason));
        a.Stop();
        // A is not ticked after Stop, so only what it sent while stopping can tell the others.
        Until(() => !b.Peers.ContainsKey(a.LocalId), host, b);

        Assert.Equal(Role.Idle, a.Role);
        Assert.Equal((a.LocalId, "left"), left.Single());
        Assert.Single(host.Peers);
    }

    [Fact]
    public void AFullSession_DeniesTheJoin()
    {
        // The host counts toward MaxPlayers, so once A joins, a limit of 2 is full.
        var host = Peer(1, maxPlayers: 2);
        var a = Peer(2);
        // With auto-join off, B stays Looking until Join is called, so the refusal can be watched.
        var b = Peer(3, autoJoin: false);
        host.StartHosting();
        a.StartLooking();
        Until(() => a.Role == Role.Client, host, a);

        var failures = new List<string>();
        b.JoinFailed += failures.Add;
        b.Join(host.LocalId);
        Until(() => failures.Count > 0, host, b);

        // The reason text is prefixed with the host's name.
        Assert.Equal("Local1: session is full", failures[0]);
        Assert.Equal(Role.Looking, b.Role);
        Assert.Single(host.Peers);
    }

    [Fact]
    public void AHostOnAnotherProtocolVersion_IsListedButNotJoined()
    {
        var a = Peer(2);
        using var oldHost = new LocalUdpTransport(4);
        a.StartLooking();

        var w = new PacketWriter();
        Protocol.WriteHeader(w, MsgType.Hello);
        new HelloMsg { Role = Role.Host, Name = "Old", PlayerCount = 1, MaxPlayers = 4 }.Write(w);
        // The test treats the third header byte as the protocol version and lowers it by one after
        // the header is written.
        w.Buffer[2] = Protocol.Version - 1;
        oldHost.Send(a.LocalId, w.Buffer, w.Length, reliable: false);
        Until(() => a.AvailableHosts.Any(), a);
        // An extra simulated second gives the client time to try a join it should not make.
        Run(1);

        var listed = a.AvailableHosts.Single();
        Assert.Equal(oldHost.LocalId, listed.Id);
        Assert.False(listed.Compatible);
        Assert.Equal(Role.Looking, a.Role);
    }

    [Fact]
    public void AHostThatGoesQuiet_TimesOutAndTheClientLooksAgain()
    {
        var host = Peer(1);
        var a = Peer(2);
        host.StartHosting();
        a.StartLooking();
        Until(() => a.Role == Role.Client, host, a);

        var reasons = new List<string>();
        a.Disconnected += reasons.Add;
        // Only A is ticked, so the host stops sending and A's timeout fires within the 20-second
        // cap.
        Until(() => reasons.Count > 0, a);

        Assert.Equal("host timed out", reasons[0]);
        Assert.Equal(Role.Looking, a.Role);
        Assert.Empty(a.Peers);
    }

    [Fact]
    public void AHostThatRestarts_IsJoinedAgain()
    {
        var host = Peer(1);
        var a = Peer(2);
        host.StartHosting();
        a.StartLooking();
        Until(() => a.Role == Role.Client, host, a);
        // Four seconds of steady running before the restart.
        Run(4);

        // The host's game starts over on the same slot, knowing nobody.
        _transports[0].Dispose();
        // Removed so that Until no longer ticks the session whose transport was just closed.
        _sessions.Remove(host);
        var restarted = Peer(1);
        restarted.StartHosting();
        Until(() => restarted.Peers.ContainsKey(a.LocalId) && a.Role == Role.Client);

        Assert.Contains("Host restarted, rejoining", _log);
        Assert.Equal(restarted.LocalId, a.HostId);
    }

    [Fact]
    public void ATruncatedPacket_IsDroppedWithoutHarm()
    {
        var host = Peer(1);
        using var raw = new LocalUdpTransport(3);
        host.StartHosting();

        var w = new PacketWriter();
        Protocol.WriteHeader(w, MsgType.JoinRequest);
        w.WriteString("Someone");
        // Cutting the last three bytes ends the packet inside the name string, so reading it has
        // to fail.
        raw.Send(host.LocalId, w.Buffer, w.Length - 3, reliable: true);
        Until(() => _log.Any(l => l.StartsWith("Dropped bad packet from 1003")), host);
        Assert.Empty(host.Peers);

        // A client joining after the bad packet shows the host kept working.
        var a = Peer(2);
        a.StartLooking();
        Until(() => a.Role == Role.Client, host, a);
        Assert.Single(host.Peers);
    }
}
