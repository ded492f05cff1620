/*
 * Runs the session layer over an ITransport. Tick drains incoming packets and dispatches them by
 * type, then sends any due hellos, join retries and pings, and drops peers that have gone quiet.
 * Control messages are built in the shared _writer and sent at once. Gameplay messages are built
 * by the caller through Begin on a second writer and sent with SendToClients, SendToClientsExcept
 * or SendToHost. The host is the hub: it relays poses and announces joins and leaves. Scene and
 * game messages reach the caller through events, and role changes go through SetRole.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrutalistickMP.Core;

/// <summary>
/// The state machine for a session: who is hosting, who has joined you,
/// which host you are playing on, and heartbeat, join and leave messages
/// between them.
///
/// Lobby tracking lives here rather than in the transport so that every
/// transport gets the same behaviour: the host disappearing releases you back
/// to Looking, leaving is told to the others so they drop you immediately
/// instead of waiting for a timeout, and all peers learn who has left. Host
/// restarts are caught too: when the current host greets you as a stranger
/// after a while it has restarted, so the stale peer state is released before
/// joining again.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// This is also the receive buffer's size; Tick skips any packet whose reported length exceeds
    /// it.
    /// </summary>
    public const int MaxPacketSize = 16 * 1024;
    /// <summary>
    /// Caps how many packets one Tick reads, so a flood cannot stall a frame; any still waiting are
    /// read on a later Tick.
    /// </summary>
    private const int MaxPacketsPerTick = 512;

    private readonly ITransport _transport;
    private readonly SessionOptions _options;
    /// <summary>
    /// Every control message is built in this writer, so each one must be sent before the next is
    /// built on it.
    /// </summary>
    private readonly PacketWriter _writer = new(256);
    private readonly byte[] _receiveBuffer = new byte[MaxPacketSize];

    /// <summary>
    /// Keyed by transport id. On the host each entry is a joined, direct client. On a client the
    /// host is the direct entry, and the others are players relayed through PlayerJoined or the
    /// JoinAccept roster.
    /// </summary>
    private readonly Dictionary<ulong, PeerState> _peers = new();
    /// <summary>
    /// Filled from hellos and refreshed by each host hello; Tick prunes entries older than
    /// HostListExpiry.
    /// </summary>
    private readonly Dictionary<ulong, HostInfo> _hosts = new();
    /// <summary>
    /// Per host, the time before which auto-join skips it. It is set after a deny, or after join
    /// attempts run out.
    /// </summary>
    private readonly Dictionary<ulong, double> _cooldownUntil = new();

    /// <summary>
    /// The last time passed to Tick; every timer and timestamp in this class uses that clock.
    /// </summary>
    private double _now;
    private double _nextHello;
    private double _nextPing;
    /// <summary>
    /// Only meaningful while Role is Joining; LeaveCurrent zeroes it.
    /// </summary>
    private ulong _joinTarget;
    private double _nextJoinAttempt;
    private int _joinAttemptsLeft;

    /// <summary>
    /// Sent in every JoinAccept, so a new client learns the host's scene at once.
    /// </summary>
    private string _currentScene = "";
    /// <summary>
    /// Kept apart from _writer, so a gameplay message the caller has begun is not overwritten by
    /// control messages built during Tick or the handlers.
    /// </summary>
    private readonly PacketWriter _gameWriter = new(1024);

    public SessionOptions Options => _options;

    public Role Role { get; private set; }
    public ulong HostId { get; private set; }

    /// <summary>The host being joined while Role is Joining.</summary>
    public ulong JoinTarget => Role == Role.Joining ? _joinTarget : 0;
    public ulong LocalId => _transport.LocalId;
    public IReadOnlyDictionary<ulong, PeerState> Peers => _peers;
    public IEnumerable<HostInfo> AvailableHosts => _hosts.Values;
    /// <summary>
    /// A host counts as connected only once a client has joined; a client counts as connected as
    /// soon as JoinAccept makes it one.
    /// </summary>
    public bool IsConnected => Role == Role.Host ? _peers.Count > 0 : Role == Role.Client;

    public event Action<string>? Log;
    public event Action<Role>? RoleChanged;
    public event Action<PeerState>? PeerJoined;
    public event Action<PeerState, string>? PeerLeft;
    /// <summary>Fires on the host when a client has accepted the join.</summary>
    public event Action<ulong>? ClientJoined;
    public event Action<string>? JoinFailed;
    public event Action<string>? Disconnected;

    public event Action<PoseMsg>? PoseReceived;
    public event Action<string>? HostSceneReceived;
    public event Action<MissionInfo>? MissionReceived;
    public event Action<string>? SelectSceneReceived;
    public event Action? RestartReceived;

    /// <summary>
    /// The reader is already past the header, so handlers read only the body.
    /// </summary>
    public delegate void GameMessageHandler(ulong from, MsgType type, ref PacketReader body);
    public event GameMessageHandler? GameMessage;

    public Session(ITransport transport, SessionOptions options)
    {
        _transport = transport;
        _options = options;
    }

    public void StartHosting()
    {
        // Before hosting, any game we were a client in is left with a Leave.
        if (Role == Role.Host) return;
        LeaveCurrent("switching to host");
        HostId = LocalId;
        SetRole(Role.Host);
        // Set to now so the next Tick announces the new host at once.
        _nextHello = _now;
    }

    public void StartLooking()
    {
        // Only Idle or Host fall through to Looking here; a client must Stop or Join elsewhere.
        if (Role is Role.Looking or Role.Joining or Role.Client) return;
        LeaveCurrent("looking for a game");
        SetRole(Role.Looking);
        _nextHello = _now;
    }

    public void Join(ulong hostId)
    {
        // Joining the host we are already on does nothing; joining any other host first leaves the
        // current game.
        if (Role == Role.Client && HostId == hostId) return;
        LeaveCurrent("joining another game");
        _joinTarget = hostId;
        // Example: with JoinAttempts 3, TryJoinAgain sends three requests one JoinRetryInterval
        // apart and gives up when the fourth due time arrives.
        _joinAttemptsLeft = _options.JoinAttempts;
        // Set to now so the first JoinRequest goes out on the next Tick.
        _nextJoinAttempt = _now;
        SetRole(Role.Joining);
        Log?.Invoke($"Joining {_transport.GetName(hostId)}...");
    }

    public void Stop()
    {
        LeaveCurrent("left");
        SetRole(Role.Idle);
    }

    /// <summary>The host's current scene, sent to anyone who joins from now on.</summary>
    public void SetCurrentScene(string sceneName) => _currentScene = sceneName ?? "";

    /// <summary>Sent unreliably: pose is newest-wins, a lost one is already outdated by the next.</summary>
    public void SendPose(uint sequence, float time, int sceneHash, in PoseData pose)
    {
        if (Role is not (Role.Host or Role.Client)) return;
        Protocol.WriteHeader(_writer, MsgType.Pose);
        var msg = new PoseMsg
        {
            Owner = LocalId,
            Sequence = sequence,
            Time = time,
            SceneHash = sceneHash,
            Pose = pose,
        };
        msg.Write(_writer);

        // A client sends only to the host, and the host forwards the pose to the other clients in
        // OnPose.
        if (Role == Role.Client)
        {
            SendRaw(HostId, reliable: false);
            return;
        }

        // The host's own pose goes straight to every direct client.
        foreach (var id in DirectPeers()) SendRaw(id, reliable: false);
    }

    /// <summary>
    /// With onlyTo set, only that id gets the scene; otherwise every direct client does.
    /// </summary>
    public void BroadcastHostScene(string sceneName, ulong? onlyTo = null)
    {
        if (Role != Role.Host) return;
        Protocol.WriteHeader(_writer, MsgType.HostScene);
        _writer.WriteString(sceneName);
        SendToClients(onlyTo);
    }

    public void BroadcastMission(MissionInfo mission, ulong? onlyTo = null)
    {
        if (Role != Role.Host) return;
        Protocol.WriteHeader(_writer, MsgType.LoadMission);
        mission.Write(_writer);
        SendToClients(onlyTo);
    }

    public void BroadcastSelectScene(string sceneName)
    {
        if (Role != Role.Host) return;
        Protocol.WriteHeader(_writer, MsgType.SelectScene);
        _writer.WriteString(sceneName);
        SendToClients(null);
    }

    public void BroadcastRestart()
    {
        if (Role != Role.Host) return;
        Protocol.WriteHeader(_writer, MsgType.RestartScene);
        SendToClients(null);
    }

    /// <summary>Writes the four-byte header for MsgType and hands back the gameplay
    /// writer to append the body to.</summary>
    public PacketWriter Begin(MsgType type)
    {
        Protocol.WriteHeader(_gameWriter, type);
        return _gameWriter;
    }

    /// <summary>Every connected client, or just onlyTo when it targets one.</summary>
    public void SendToClients(bool reliable, ulong onlyTo = 0)
    {
        // Like the other gameplay sends, this transmits whatever was last built through Begin; a
        // non-host sends nothing.
        if (Role != Role.Host) return;
        // Zero means no single target. A target that is not a direct client gets nothing.
        if (onlyTo != 0)
        {
            if (_peers.TryGetValue(onlyTo, out var p) && p.Direct)
                _transport.Send(onlyTo, _gameWriter.Buffer, _gameWriter.Length, reliable);
            return;
        }
        foreach (var p in _peers.Values)
            if (p.Direct) _transport.Send(p.Id, _gameWriter.Buffer, _gameWriter.Length, reliable);
    }

    public void SendToClientsExcept(bool reliable, ulong except)
    {
        // Skips except, so a message from one client can go to all the others without returning to
        // its sender.
        if (Role != Role.Host) return;
        foreach (var p in _peers.Values)
            if (p.Direct && p.Id != except)
                _transport.Send(p.Id, _gameWriter.Buffer, _gameWriter.Length, reliable);
    }

    public void SendToHost(bool reliable)
    {
        // Does nothing unless we are a client.
        if (Role == Role.Client) _transport.Send(HostId, _gameWriter.Buffer, _gameWriter.Length, reliable);
    }

    public void Tick(double now)
    {
        _now = now;
        // An id of zero means the transport has no local identity yet, so nothing is read or sent;
        // only the clock advances.
        if (LocalId == 0) return;

        for (var n = 0; n < MaxPacketsPerTick; n++)
        {
            if (!_transport.TryReceive(_receiveBuffer, out var length, out var from)) break;
            // Echoes of our own packets are skipped, as is any length that would overrun the
            // buffer.
            if (from == LocalId || length > _receiveBuffer.Length) continue;
            // A malformed body throws ProtocolException while it is read. Catching it per packet
            // lets the rest of the queue still be handled.
            try
            {
                Handle(from, _receiveBuffer.AsSpan(0, length));
            }
            catch (ProtocolException e)
            {
                Log?.Invoke($"Dropped bad packet from {from}: {e.Message}");
            }
        }

        // Host, Looking and Joining all wait for the hello timer.
        if (Role is Role.Host or Role.Looking or Role.Joining && now >= _nextHello)
        {
            _nextHello = now + _options.HelloInterval;
            SendHellos();
        }

        if (Role == Role.Joining && now >= _nextJoinAttempt) TryJoinAgain();

        // Pings go to direct peers in every role; the send time echoed back in the Pong gives the
        // round trip.
        if (now >= _nextPing)
        {
            _nextPing = now + _options.PingInterval;
            Protocol.WriteHeader(_writer, MsgType.Ping);
            _writer.WriteFloat((float)now);
            foreach (var id in DirectPeers()) SendRaw(id, reliable: false);
        }

        CheckTimeouts();

        // The ids are copied with ToList first, because a Dictionary cannot be changed while it is
        // enumerated.
        foreach (var id in _hosts.Values.Where(h => now - h.LastSeen > _options.HostListExpiry).Select(h => h.Id).ToList())
            _hosts.Remove(id);
    }

    private void SendHellos()
    {
        Protocol.WriteHeader(_writer, MsgType.Hello);
        var hello = new HelloMsg
        {
            Role = Role == Role.Joining ? Role.Looking : Role,
            Name = _transport.LocalName,
            PlayerCount = (byte)(Role == Role.Host ? _peers.Count + 1 : 1),
            MaxPlayers = (byte)_options.MaxPlayers,
        };
        hello.Write(_writer);

        foreach (var candidate in _transport.GetCandidates())
        {
            _transport.Accept(candidate);
            // Known peers get no hello, which is why OnHello treats a hello from our own host as a
            // restart.
            if (_peers.ContainsKey(candidate)) continue;
            // The join target gets JoinRequests instead of hellos while they are pending.
            if (Role == Role.Joining && candidate == _joinTarget) continue;
            SendRaw(candidate, reliable: false);
        }
    }

    private void TryJoinAgain()
    {
        if (_joinAttemptsLeft <= 0)
        {
            // The cooldown stops auto-join from going straight back to a host that never answered.
            _cooldownUntil[_joinTarget] = _now + _options.RejoinCooldown;
            SetRole(Role.Looking);
            JoinFailed?.Invoke($"{_transport.GetName(_joinTarget)} didn't answer");
            return;
        }
        _joinAttemptsLeft--;
        _nextJoinAttempt = _now + _options.JoinRetryInterval;
        _transport.Accept(_joinTarget);
        Protocol.WriteHeader(_writer, MsgType.JoinRequest);
        _writer.WriteString(_transport.LocalName);
        // Sent reliably. If no JoinAccept arrives by the next retry time, another request follows.
        SendRaw(_joinTarget, reliable: true);
    }

    private void CheckTimeouts()
    {
        // On a client the only direct peer is the host, so a timeout there means the host is gone.
        // ToList is needed because RemoveClient changes _peers.
        foreach (var peer in _peers.Values.Where(p => p.Direct && _now - p.LastHeard > _options.Timeout).ToList())
        {
            if (Role == Role.Client)
            {
                DropToLooking("host timed out");
                // Returns because DropToLooking has already cleared every peer.
                return;
            }
            RemoveClient(peer.Id, "timed out");
        }
    }

    private void Handle(ulong from, ReadOnlySpan<byte> data)
    {
        // Packets too short for a header are ignored without an error.
        if (!Protocol.TryReadHeader(data, out var version, out var type)) return;

        if (version != Protocol.Version)
        {
            // A version we cannot speak: either a different mod build or plain
            // network corruption. Only the host list ever shows it.
            if (type == MsgType.Hello)
                _hosts[from] = new HostInfo { Id = from, Name = _transport.GetName(from), Version = version, LastSeen = _now };
            // Nothing else is read from a mismatched version, so such a peer never joins or
            // reaches the handlers; the stored Version lets the host list mark it.
            return;
        }

        // Any valid packet from a direct peer counts as life, whatever its type, and CheckTimeouts
        // measures against this time.
        if (_peers.TryGetValue(from, out var peer) && peer.Direct) peer.LastHeard = _now;

        var r = new PacketReader(data[Protocol.HeaderSize..]);
        switch (type)
        {
            case MsgType.Hello:
                OnHello(from, HelloMsg.Read(ref r));
                break;
            case MsgType.JoinRequest:
                OnJoinRequest(from, r.ReadString());
                break;
            case MsgType.JoinAccept:
                OnJoinAccept(from, JoinAcceptMsg.Read(ref r));
                break;
            case MsgType.JoinDeny:
                OnJoinDeny(from, r.ReadString());
                break;
            case MsgType.Leave:
                OnLeave(from);
                break;
            case MsgType.Ping:
                // Strangers and relayed players get no answer.
                if (peer is { Direct: true })
                {
                    var time = r.ReadFloat();
                    Protocol.WriteHeader(_writer, MsgType.Pong);
                    _writer.WriteFloat(time);
                    SendRaw(from, reliable: false);
                }
                break;
            case MsgType.Pong:
                // Example: a Ping sent at 10.00 whose Pong is handled at 10.05 gives 50 ms.
                if (peer is not null)
                    peer.RttMs = (float)((_now - r.ReadFloat()) * 1000.0);
                break;
            case MsgType.PlayerJoined:
                // Roster changes are taken only from the host we are a client of. Relayed players
                // are added as not direct, so they are never pinged or timed out.
                if (IsFromHost(from))
                    AddPeer(r.ReadULong(), r.ReadString(), direct: false);
                break;
            case MsgType.PlayerLeft:
                if (IsFromHost(from) && _peers.Remove(r.ReadULong(), out var gone))
                    PeerLeft?.Invoke(gone, "left");
                break;
            case MsgType.Pose:
                OnPose(from, data, PoseMsg.Read(ref r));
                break;
            case MsgType.HostScene:
                // Scene control is obeyed only when it comes from our own host.
                if (IsFromHost(from)) HostSceneReceived?.Invoke(r.ReadString());
                break;
            case MsgType.LoadMission:
                if (IsFromHost(from)) MissionReceived?.Invoke(MissionInfo.Read(ref r));
                break;
            case MsgType.SelectScene:
                if (IsFromHost(from)) SelectSceneReceived?.Invoke(r.ReadString());
                break;
            case MsgType.RestartScene:
                if (IsFromHost(from)) RestartReceived?.Invoke();
                break;
            default:
                // Types from FirstGameplay up reach GameMessage only from our host when we are a
                // client, or from a joined client when we host. Unhandled types below that are
                // dropped.
                if (type >= MsgType.FirstGameplay && (IsFromHost(from) || (Role == Role.Host && peer is { Direct: true })))
                    GameMessage?.Invoke(from, type, ref r);
                break;
        }
    }

    private bool IsFromHost(ulong from) => Role == Role.Client && from == HostId;

    private void OnHello(ulong from, HelloMsg hello)
    {
        if (hello.Role == Role.Host)
        {
            // Replaced on every host hello, which keeps LastSeen fresh against HostListExpiry.
            _hosts[from] = new HostInfo
            {
                Id = from,
                Name = string.IsNullOrEmpty(hello.Name) ? _transport.GetName(from) : hello.Name,
                PlayerCount = hello.PlayerCount,
                MaxPlayers = hello.MaxPlayers,
                Version = Protocol.Version,
                LastSeen = _now,
            };

            if (Role == Role.Client && from == HostId && _peers.TryGetValue(from, out var hostPeer))
            {
                // Hosts only greet those they don't know, so the current host greeting
                // us well after the join has restarted and forgotten us.
                if (_now - hostPeer.JoinedAt > 3.0)
                {
                    Log?.Invoke("Host restarted, rejoining");
                    ClearPeers("host restarted");
                    HostId = 0;
                    // Leaving the Client role and zeroing HostId is needed first. Otherwise Join
                    // would return early as already joined, and LeaveCurrent would send Leave to a
                    // host that has forgotten us.
                    SetRole(Role.Looking);
                    Join(from);
                    return;
                }
            }

            // A host with no entry has no cooldown.
            var cooled = _cooldownUntil.TryGetValue(from, out var until) && _now < until;
            // Example: a hello with PlayerCount 4 and MaxPlayers 4 is not auto-joined.
            if (Role == Role.Looking && _options.AutoJoin && !cooled && hello.PlayerCount < hello.MaxPlayers)
                Join(from);
        }
        else
        {
            // A non-host hello means the sender is not, or is no longer, hosting.
            _hosts.Remove(from);
            if (Role == Role.Client && from == HostId)
            {
                DropToLooking("host stopped hosting");
                return;
            }
            // A client that has been connected for a while and greets us as a stranger
            // has left without saying goodbye.
            if (Role == Role.Host && _peers.TryGetValue(from, out var guest) && _now - guest.JoinedAt > 3.0)
                RemoveClient(from, "disconnected");
        }
    }

    private void OnJoinRequest(ulong from, string name)
    {
        if (Role != Role.Host)
        {
            Deny(from, "not hosting");
            return;
        }

        // A repeated request from a known client skips the add and only gets the JoinAccept again,
        // so retried requests are harmless.
        if (!_peers.ContainsKey(from))
        {
            // The + 1 counts the host, so with MaxPlayers 4 a fourth client is denied.
            if (_peers.Count + 1 >= _options.MaxPlayers)
            {
                Deny(from, "session is full");
                return;
            }
            if (string.IsNullOrEmpty(name)) name = _transport.GetName(from);

            // Existing clients hear about the newcomer before it is added, so the newcomer is not
            // told about itself.
            Protocol.WriteHeader(_writer, MsgType.PlayerJoined);
            _writer.WriteULong(from);
            _writer.WriteString(name);
            foreach (var id in DirectPeers()) SendRaw(id, reliable: true);

            AddPeer(from, name, direct: true);
            ClientJoined?.Invoke(from);
        }

        // The roster lists the host first and leaves out the requester, who adds the rest as
        // relayed peers.
        var roster = new List<PlayerEntry> { new(LocalId, _transport.LocalName) };
        roster.AddRange(_peers.Values.Where(p => p.Id != from).Select(p => new PlayerEntry(p.Id, p.Name)));

        Protocol.WriteHeader(_writer, MsgType.JoinAccept);
        var accept = new JoinAcceptMsg { Players = roster, HostScene = _currentScene };
        accept.Write(_writer);
        SendRaw(from, reliable: true);
    }

    private void Deny(ulong to, string reason)
    {
        Protocol.WriteHeader(_writer, MsgType.JoinDeny);
        _writer.WriteString(reason);
        SendRaw(to, reliable: true);
    }

    private void OnJoinAccept(ulong from, JoinAcceptMsg accept)
    {
        // Late or stray accepts, from another host or after giving up, are ignored.
        if (Role != Role.Joining || from != _joinTarget) return;

        _peers.Clear();
        HostId = from;
        SetRole(Role.Client);
        foreach (var entry in accept.Players)
        {
            if (entry.Id == LocalId) continue;
            // Only the host becomes direct; the other players are reached through it.
            AddPeer(entry.Id, entry.Name, direct: entry.Id == from);
        }
        // Fires even when the host has set no scene, in which case the name is empty.
        HostSceneReceived?.Invoke(accept.HostScene);
    }

    private void OnJoinDeny(ulong from, string reason)
    {
        if (Role != Role.Joining || from != _joinTarget) return;
        // The cooldown keeps auto-join from asking the same host again at once.
        _cooldownUntil[from] = _now + _options.RejoinCooldown;
        SetRole(Role.Looking);
        JoinFailed?.Invoke($"{_transport.GetName(from)}: {reason}");
    }

    private void OnLeave(ulong from)
    {
        if (Role == Role.Host && _peers.ContainsKey(from)) RemoveClient(from, "left");
        else if (Role == Role.Client && from == HostId) DropToLooking("host closed the game");
    }

    private void OnPose(ulong from, ReadOnlySpan<byte> raw, PoseMsg pose)
    {
        // A pose is allowed to speak for its sender and for nobody else.
        if (Role == Role.Host)
        {
            // The sender must be a joined client and must be named as the pose's owner, so one
            // client cannot move another's avatar.
            if (!_peers.TryGetValue(from, out var sender) || !sender.Direct || pose.Owner != from) return;
            PoseReceived?.Invoke(pose);

            // raw is a span over the shared receive buffer, so it is copied into an array once,
            // and only if there is someone to forward to.
            byte[]? copy = null;
            foreach (var id in DirectPeers())
            {
                if (id == from) continue;
                if (copy is null) copy = raw.ToArray();
                // The bytes are forwarded unchanged, so the other clients get the pose exactly as
                // the sender wrote it.
                _transport.Send(id, copy, copy.Length, reliable: false);
            }
        }
        else if (IsFromHost(from) && pose.Owner != LocalId)
        {
            // Poses for players the host has not announced are dropped.
            if (!_peers.ContainsKey(pose.Owner)) return;
            PoseReceived?.Invoke(pose);
        }
    }

    private void AddPeer(ulong id, string name, bool direct)
    {
        // Ourselves and duplicates are ignored, so replayed PlayerJoined messages or roster
        // entries add nothing.
        if (id == LocalId || _peers.ContainsKey(id)) return;
        var peer = new PeerState { Id = id, Name = name, Direct = direct, LastHeard = _now, JoinedAt = _now };
        _peers[id] = peer;
        PeerJoined?.Invoke(peer);
    }

    private void RemoveClient(ulong id, string reason)
    {
        if (!_peers.Remove(id, out var peer)) return;
        _transport.Close(id);

        Protocol.WriteHeader(_writer, MsgType.PlayerLeft);
        _writer.WriteULong(id);
        // The remaining clients are told reliably, so they drop the player at once.
        foreach (var other in DirectPeers()) SendRaw(other, reliable: true);

        PeerLeft?.Invoke(peer, reason);
    }

    private void DropToLooking(string reason)
    {
        // Captured first because HostId is zeroed below.
        var host = HostId;
        ClearPeers(reason);
        _transport.Close(host);
        HostId = 0;
        SetRole(Role.Looking);
        // Set to now so the next Tick starts advertising as Looking.
        _nextHello = _now;
        Disconnected?.Invoke(reason);
    }

    private void LeaveCurrent(string reason)
    {
        if (Role is Role.Host or Role.Client)
        {
            Protocol.WriteHeader(_writer, MsgType.Leave);
            // Best effort on a connection that is about to be closed anyway.
            var direct = DirectPeers();
            // Leave goes out before the peers are cleared, so the others can drop us at once.
            foreach (var id in direct) SendRaw(id, reliable: true);
            ClearPeers(reason);
            // Connections close only after the Leave sends, using the list taken before ClearPeers
            // emptied the table.
            foreach (var id in direct) _transport.Close(id);
        }
        // Reset in every role, so a pending join target is forgotten too.
        HostId = 0;
        _joinTarget = 0;
    }

    private void ClearPeers(string reason)
    {
        var removed = _peers.Values.ToList();
        _peers.Clear();
        // Events fire only after the table is empty, so handlers see the final state.
        foreach (var peer in removed) PeerLeft?.Invoke(peer, reason);
    }

    private void SetRole(Role role)
    {
        // No event fires when the role is unchanged.
        if (Role == role) return;
        Role = role;
        RoleChanged?.Invoke(role);
    }

    /// <summary>
    /// Returns a copy, so callers may change _peers while looping over it.
    /// </summary>
    private List<ulong> DirectPeers() => _peers.Values.Where(p => p.Direct).Select(p => p.Id).ToList();

    private void SendToClients(ulong? onlyTo)
    {
        // Unlike the public SendToClients, a named target is sent to without checking that it is a
        // joined client.
        if (onlyTo is { } id) SendRaw(id, reliable: true);
        else foreach (var peer in DirectPeers()) SendRaw(peer, reliable: true);
    }

    private void SendRaw(ulong to, bool reliable) =>
        _transport.Send(to, _writer.Buffer, _writer.Length, reliable);
}
