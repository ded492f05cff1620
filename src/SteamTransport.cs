/*
 * Connects peers through Steam's peer-to-peer messaging by calling the flat C exports of the
 * already loaded steam_api64 module. The static constructor makes every DllImport of that library
 * bind to the loaded module. TryInit is polled until Steam hands back a user id. Everything else
 * returns early or does nothing until then, because Ready is tied to LocalId. Candidates are
 * friends whose current game carries this process's app id, refetched at most once per
 * CandidateRefreshSeconds. Sends and reads all use the single Channel value, and a packet too big
 * for the caller's buffer is drained into a scratch array and reported with length int.MaxValue.
 */
using System.Runtime.InteropServices;
using BrutalistickMP.Core;

namespace BrutalistickMP;

/// <summary>
/// The real <see cref="ITransport"/>: Steam's P2P messaging through the <c>steam_api64</c>
/// the game already loaded, called through its flat C API. The interface accessors are
/// looked up by <see cref="TryInit"/> once Steam is up.
/// </summary>
internal sealed class SteamTransport : ITransport
{
    /// <summary>
    /// Send, TryReceive and Close all pass this same channel, so only traffic on it is seen here.
    /// </summary>
    private const int Channel = 87;
    private const int FriendFlagImmediate = 0x04;
    private const int SendUnreliable = 0;
    private const int SendReliable = 2;
    /// <summary>The friend list is refetched at most this often, not per frame.</summary>
    private const double CandidateRefreshSeconds = 1.0;

    /// <summary>
    /// These stay zero until TryInit fetches them; since LocalId is assigned only after all four
    /// are checked non-zero, Ready implies every pointer is valid.
    /// </summary>
    private nint _friends, _user, _networking, _utils;
    private uint _appId;

    private readonly List<ulong> _candidates = [];
    private readonly Dictionary<ulong, string> _names = [];
    /// <summary>
    /// MinValue makes the first ready call to GetCandidates fetch immediately instead of waiting
    /// out the refresh interval.
    /// </summary>
    private DateTime _candidatesFetchedAt = DateTime.MinValue;
    /// <summary>
    /// Only ever grows, to the largest oversized packet seen so far, and is reused by later reads.
    /// </summary>
    private byte[] _oversize = Array.Empty<byte>();

    public ulong LocalId { get; private set; }
    public string LocalName { get; private set; } = "";
    public bool Ready => LocalId != 0;

    /// <summary>
    /// A type's static constructor runs before its first use, so the resolver is registered before
    /// any Native call.
    /// </summary>
    static SteamTransport()
    {
        // Resolve <c>steam_api64</c> to the module the host process already loaded.
        NativeLibrary.SetDllImportResolver(typeof(SteamTransport).Assembly, (name, _, _) =>
        {
            // Returning zero hands the lookup back to the runtime's default probing, for this and
            // any other library name.
            if (name != Native.Lib)
                return IntPtr.Zero;
            // GetModuleHandleW only finds a module that is already loaded and never loads one.
            var module = Native.GetModuleHandleW($"{Native.Lib}.dll");
            if (module != IntPtr.Zero)
                return module;
            return IntPtr.Zero;
        });
    }

    public bool TryInit()
    {
        // Repeat calls after success cost nothing, so callers can keep polling every frame.
        if (Ready)
            return true;
        // Not loaded yet just means keep polling; only the missing interface is an error.
        if (Native.GetModuleHandleW($"{Native.Lib}.dll") == IntPtr.Zero)
            return false;

        _user = Native.SteamAPI_SteamUser_v020();
        _friends = Native.SteamAPI_SteamFriends_v017();
        _networking = Native.SteamAPI_SteamNetworking_v006();
        _utils = Native.SteamAPI_SteamUtils_v009();
        if (_user == IntPtr.Zero || _friends == IntPtr.Zero
            || _networking == IntPtr.Zero || _utils == IntPtr.Zero)
            throw new InvalidOperationException(
                "steam_api64 is loaded but the ISteamUser/Friends/Networking/Utils accessors "
                + "are missing - this Steam build predates the packed interfaces.");

        // When this returns zero, the interface pointers stay set but Ready stays false, so the
        // next call fetches them again and retries.
        var id = Native.SteamAPI_ISteamUser_GetSteamID(_user);
        if (id == 0)
            return false;   // Steam not ready yet; try again

        _appId = Native.SteamAPI_ISteamUtils_GetAppID(_utils);
        LocalName = Marshal.PtrToStringUTF8(Native.SteamAPI_ISteamFriends_GetPersonaName(_friends)) ?? "Player";
        // Assigned last so that Ready turns true only once the app id and name are already in
        // place.
        LocalId = id;
        return true;
    }

    public IReadOnlyList<ulong> GetCandidates()
    {
        // The same list instance is returned every time and refilled in place, so a caller keeping
        // the reference sees it change after a refresh.
        if (!Ready)
            return _candidates;
        if ((DateTime.UtcNow - _candidatesFetchedAt).TotalSeconds < CandidateRefreshSeconds)
            return _candidates;
        _candidatesFetchedAt = DateTime.UtcNow;

        _candidates.Clear();
        // The same flag value must be passed to GetFriendByIndex so that indices refer to the same
        // filtered list the count came from.
        var count = Native.SteamAPI_ISteamFriends_GetFriendCount(_friends, FriendFlagImmediate);
        for (var i = 0; i < count; i++)
        {
            var friend = Native.SteamAPI_ISteamFriends_GetFriendByIndex(_friends, i, FriendFlagImmediate);
            if (!Native.SteamAPI_ISteamFriends_GetFriendGamePlayed(_friends, friend, out var info))
                continue;
            // The low 24 bits hold the app id; for example, a friend whose low 24 bits match
            // _appId passes this check but is still dropped below if bits 24 to 31 are non-zero.
            if ((info.GameId & 0xFFFFFFu) != _appId)
                continue;   // different game
            if ((info.GameId >> 24 & 0xFF) != 0)
                continue;   // not a plain app id (k_EGameIDTypeApp)

            _candidates.Add(friend);
        }
        return _candidates;
    }

    public string GetName(ulong id)
    {
        if (id == LocalId)
            return LocalName;
        if (_names.TryGetValue(id, out var cached))
            return cached;
        var name = Ready
            ? Marshal.PtrToStringUTF8(Native.SteamAPI_ISteamFriends_GetFriendPersonaName(_friends, id)) ?? ""
            : "";
        // An empty result is not cached, so a later call asks Steam again and can replace the
        // numeric fallback.
        if (name.Length == 0)
            return id.ToString();   // cannot resolve yet; cache only once we have something real
        return _names[id] = name;
    }

    public unsafe bool Send(ulong to, byte[] data, int length, bool reliable)
    {
        if (!Ready || length <= 0)
            return false;
        // The array is pinned only for the duration of the native call.
        fixed (byte* p = data)
            return Native.SteamAPI_ISteamNetworking_SendP2PPacket(
                _networking, to, p, (uint)length, reliable ? SendReliable : SendUnreliable, Channel);
    }

    public unsafe bool TryReceive(byte[] buffer, out int length, out ulong from)
    {
        length = 0;
        from = 0;
        if (!Ready || !Native.SteamAPI_ISteamNetworking_IsP2PPacketAvailable(_networking, out var size, Channel))
            return false;

        // A packet bigger than the caller's buffer is still read, into a scratch buffer, so
        // it leaves the queue and the caller can be told it was oversized.
        var target = buffer;
        // For example, with a 1200-byte buffer and a 4000-byte packet, _oversize grows to 4000
        // bytes, the packet is read into it, and the caller receives length int.MaxValue.
        if (size > buffer.Length)
        {
            if (_oversize.Length < size)
                _oversize = new byte[(int)size];
            target = _oversize;
        }

        bool ok;
        uint read;
        fixed (byte* p = target)
            ok = Native.SteamAPI_ISteamNetworking_ReadP2PPacket(_networking, p, (uint)target.Length, out read, out from, Channel);
        if (!ok)
            return false;   // availability can change between the two calls

        // int.MaxValue makes the caller's length guard reject it instead of reading short.
        length = target == buffer ? (int)read : int.MaxValue;
        return true;
    }

    public void Accept(ulong id)
    {
        if (Ready)
            Native.SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(_networking, id);
    }

    public void Close(ulong id)
    {
        if (Ready)
            Native.SteamAPI_ISteamNetworking_CloseP2PChannelWithUser(_networking, id, Channel);
    }

    /// <summary>
    /// With this layout, GameId sits at offset 0, GameIp at 8, the two ports at 12 and 14, and
    /// LobbyId at 16, which is the layout the native out parameter is written into.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct FriendGameInfo
    {
        public ulong GameId;        // union of AppID / GameID / type flags, we only need AppID
        public uint GameIp;
        public ushort GamePort;
        public ushort QueryPort;
        public ulong LobbyId;
    }

    private static class Native
    {
        /// <summary>
        /// Used as the name in every DllImport below and compared against in the resolver, so both
        /// must keep this exact string.
        /// </summary>
        public const string Lib = "steam_api64";

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandleW(string moduleName);

        [DllImport(Lib)] public static extern nint SteamAPI_SteamUser_v020();
        [DllImport(Lib)] public static extern nint SteamAPI_SteamFriends_v017();
        [DllImport(Lib)] public static extern nint SteamAPI_SteamNetworking_v006();
        [DllImport(Lib)] public static extern nint SteamAPI_SteamUtils_v009();

        [DllImport(Lib)] public static extern ulong SteamAPI_ISteamUser_GetSteamID(nint self);
        [DllImport(Lib)] public static extern uint SteamAPI_ISteamUtils_GetAppID(nint self);

        [DllImport(Lib)] public static extern nint SteamAPI_ISteamFriends_GetPersonaName(nint self);
        [DllImport(Lib)] public static extern int SteamAPI_ISteamFriends_GetFriendCount(nint self, int flags);
        [DllImport(Lib)] public static extern ulong SteamAPI_ISteamFriends_GetFriendByIndex(nint self, int index, int flags);
        [DllImport(Lib)] public static extern nint SteamAPI_ISteamFriends_GetFriendPersonaName(nint self, ulong friend);
        /// <summary>
        /// U1 marshals the return value as a one-byte bool rather than the default four-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SteamAPI_ISteamFriends_GetFriendGamePlayed(nint self, ulong friend, out FriendGameInfo info);

        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern unsafe bool SteamAPI_ISteamNetworking_SendP2PPacket(
            nint self, ulong remote, byte* data, uint size, int sendType, int channel);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(nint self, out uint size, int channel);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern unsafe bool SteamAPI_ISteamNetworking_ReadP2PPacket(
            nint self, byte* dest, uint destSize, out uint size, out ulong remote, int channel);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(nint self, ulong remote);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SteamAPI_ISteamNetworking_CloseP2PChannelWithUser(nint self, ulong remote, int channel);
    }
}
