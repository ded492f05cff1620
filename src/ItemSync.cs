using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using BrutalistickMP.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace BrutalistickMP;

/// <summary>
/// Shared objects: things players pick up or spawn. Each one has a single owner, and only the
/// owner's copy is simulated; everyone else sees a frozen copy that follows the owner's poses.
/// Objects that aren't part of the level are recreated from the <see cref="ItemCatalog"/>.
/// </summary>
internal static class ItemSync
{
    /// <summary>Twenty Hz is plenty for loose props, and it keeps packets small.</summary>
    private const float StateInterval = 0.05f;
    /// <summary>
    /// A resting item that hasn't changed still goes out this often, so a lost unreliable packet
    /// only leaves a copy wrong for up to a second.
    /// </summary>
    private const float RestingResend = 1f;
    /// <summary>
    /// SendStates flushes a packet every time it reaches this many states, so one tick may send
    /// several packets.
    /// </summary>
    private const int MaxStatesPerPacket = 40;

    /// <summary>
    /// Keyed by the network id that every peer shares for the item.
    /// </summary>
    private static readonly Dictionary<uint, Shared> Items = new();
    /// <summary>
    /// Keyed by Unity instance id, which is only meaningful on this machine; both the root and the
    /// grabbable's object point at the same entry.
    /// </summary>
    private static readonly Dictionary<int, Shared> ByObject = new();
    private static readonly ItemOwnership Ownership = new();
    private static readonly System.Random Ids = new();
    private static float _nextStates;

    private static Session? Session => MultiplayerMod.Session;
    private static bool Connected => Session is { IsConnected: true };
    private static ulong Me => Session?.LocalId ?? 0;
    private static int SceneHashNow => SceneHash.Of(MultiplayerMod.CurrentScene);

    private sealed class Shared
    {
        public uint Id;
        public GameObject Go = null!;
        public HVRGrabbable? Grabbable;
        public Rigidbody? Body;
        /// <summary>False when it belonged to the level; true when we created it from the catalog.</summary>
        public bool Instantiated;
        /// <summary>How to recreate it, resent to clients that join later.</summary>
        public ItemSpawnMsg Spawn;
        public readonly SnapshotBuffer<ItemPose> Buffer = new(ItemPose.Lerp);
        /// <summary>
        /// Starts as Held, so a fresh copy keeps its colliders off until the owner reports it
        /// resting.
        /// </summary>
        public ItemFlags RemoteFlags = ItemFlags.Held;
        public ItemFlags LastSentFlags;
        public bool CollidersOn = true;
        /// <summary>Kinematic and colliders off, showing a friend's item.</summary>
        public bool Frozen;
        public Collider[] Colliders = Array.Empty<Collider>();
        /// <summary>
        /// Far enough in the past that the first SendStates after tracking or a takeover always
        /// includes the item.
        /// </summary>
        public float LastSent = -100f;
    }

    private struct ItemPose
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public static ItemPose Lerp(in ItemPose a, in ItemPose b, float t)
            => new() { Position = Vector3.Lerp(a.Position, b.Position, t), Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, t) };
    }

    private static bool Owns(Shared s) => Ownership.TryGetOwner(s.Id, out ulong o) && o == Me;
    public static int SharedCount => Items.Count;

    /// <summary>True when <paramref name="go"/> is one of our tracked items that someone else owns.</summary>
    public static bool IsSomeoneElses(UnityEngine.GameObject go)
        => ByObject.TryGetValue(go.GetInstanceID(), out var s) && !Owns(s);

    /// <summary>A resting, touchable copy of an item someone else owns, if there is one.</summary>
    public static HVRGrabbable? FirstGrabbableCopy()
    {
        foreach (var s in Items.Values)
        {
            // Only copies the owner reports as resting have their colliders on, so those are the
            // only ones a hand can touch.
            if (!Owns(s) && (s.RemoteFlags & ItemFlags.Resting) != 0 && s.CollidersOn && PlayerRig.IsAlive(s.Grabbable))
            {
                return s.Grabbable;
            }
        }
        return null;
    }
    /// <summary>The thing that was grabbed belongs to someone else right now: take ownership of it
    /// ourselves before carrying on, and tell the others.</summary>
    public static void BeforeGrabbed(HVRGrabbable grabbable, HVRGrabberBase grabber)
    {
        // Only hand grabs change ownership; sockets and other grabbers leave the owner as it is.
        if (!Connected || grabber.TryCast<HVRHandGrabber>() is null
            || !ByObject.TryGetValue(grabbable.gameObject.GetInstanceID(), out var s) || Owns(s))
        {
            return;
        }
        // Takes over locally before the message goes out, so this frame's simulation already
        // treats the item as ours.
        TakeOver(s);

        var w = Session!.Begin(MsgType.ItemOwner);
        new ItemOwnerMsg { Id = s.Id, Owner = Me }.Write(w); Send(true);
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] took item {s.Id} '{s.Go.name}'");
    }

    /// <summary>Our hand grabbed something nobody shares yet: share it.</summary>
    public static void AfterGrabbed(HVRGrabbable grabbable, HVRGrabberBase grabber)
    {
        if (!Connected || grabber.TryCast<HVRHandGrabber>() is null) return;
        if (ByObject.ContainsKey(grabbable.gameObject.GetInstanceID())) return;
        Share(grabbable.gameObject);
    }

    /// <summary>Something the spawn gun just made: it lives exactly like anything else from here on.</summary>
    public static void AfterSpawnGun(Il2Cpp.SpawnGunManager gun)
    {
        if (!Connected) return;
        var list = gun.spawnedItems;
        if (list is null || list.Count == 0) return;
        // The newest spawn is assumed to be at the end of the list.
        var go = list[list.Count - 1];
        if (go != null && go.GetComponentInChildren<HVRGrabbable>() != null && !ByObject.ContainsKey(go.GetInstanceID()))
        {
            Share(go);
        }
    }

    /// <summary>Makes <paramref name="go"/> a shared item owned by us and announces it.</summary>
    private static void Share(GameObject go)
    {
        // Bodies and player rigs are not items.
        if (go.GetComponentInParent<Il2CppActiveRagdoll.StickHealth>() != null) return;
        // Root names that mark player rigs, including our own "BMP " copies, are never shared.
        if (go.transform.root.name.StartsWith("Hexa4Rig") || go.transform.root.name.StartsWith("BMP ")) return;

        // Random rather than sequential, so peers sharing at the same moment are unlikely to
        // collide; zero is never drawn, and a shot's ItemId of zero means "no item".
        var id = (uint)Ids.Next(1, int.MaxValue);
        var spawn = new ItemSpawnMsg
        {
            Id = id,
            Owner = Me,
            SceneHash = SceneHashNow,
            Position = MathUtil.ToN(go.transform.position),
            Rotation = MathUtil.ToN(go.transform.rotation),
        };
        // How to put it on the other end. Catalog items can be rebuilt from nothing;
        // level props are only named by their place in the scene.
        var baseName = ItemCatalog.BaseName(go.name);
        // A clone is rebuilt from the catalog only if its base name is found there. A non-clone in
        // a valid scene is found by its scene path. Anything else can't be reproduced on the other
        // end.
        if (go.name.Contains("(Clone)") && ItemCatalog.Find(baseName) is not null)
        {
            spawn.Template = ItemTemplate.Catalog;
            spawn.Key = baseName;
        }
        else if (go.scene.IsValid() && !go.name.Contains("(Clone)"))
        {
            spawn.Template = ItemTemplate.ScenePath;
            spawn.Key = ScenePaths.Of(go);
        }
        else
        {
            if (DevOptions.Probe) MelonLogger.Msg($"[probe] can't share '{go.name}': no prefab to rebuild it from");
            return;
        }

        // Level props keep Instantiated false, so a despawn or the session ending hands them back
        // instead of destroying them.
        var shared = Track(spawn, go, instantiated: false);
        Ownership.Add(id, Me);
        var w = Session!.Begin(MsgType.ItemSpawn);
        spawn.Write(w); Send(true);
        MelonLogger.Msg($"Sharing item {id} '{baseName}'");
    }

    private static Shared Track(ItemSpawnMsg spawn, GameObject go, bool instantiated)
    {
        var s = new Shared
        {
            Id = spawn.Id, Go = go, Spawn = spawn, Instantiated = instantiated,
            Grabbable = go.GetComponentInChildren<HVRGrabbable>(includeInactive: true),
            Body = go.GetComponent<Rigidbody>() ?? go.GetComponentInChildren<Rigidbody>(true),
            Colliders = go.GetComponentsInChildren<Collider>(includeInactive: true),
        };
        Items[s.Id] = s;
        ByObject[go.GetInstanceID()] = s;
        // Registered under the grabbable's object as well, because grab callbacks look items up by
        // that object.
        if (s.Grabbable is not null) ByObject[s.Grabbable.gameObject.GetInstanceID()] = s;
        return s;
    }

    /// <summary>We become the owner: unfreeze the item and simulate it from where it is now.</summary>
    private static void TakeOver(Shared s)
    {
        Ownership.SetOwner(s.Id, Me);
        s.Frozen = false;
        if (s.Body is not null) s.Body.isKinematic = false;
        SetColliders(s, true);
        s.Buffer.Clear();
        // Resets LastSent, so the next SendStates includes the item even if it is resting.
        s.LastSent = -100; // make sure the others find out immediately
    }

    private static void Freeze(Shared s)
    {
        // If it is in our hands, let go of it first.
        if (s.Grabbable is not null && s.Grabbable.IsBeingHeld)
        {
            // A held copy would fight the kinematic freeze below; a failed release is logged and
            // the freeze still goes ahead.
            try { s.Grabbable.ForceRelease(); }
            catch (Exception e) { MelonLogger.Warning($"Couldn't release item {s.Id}: {e.Message}"); }
        }
        s.Frozen = true;
        if (s.Body is not null)
        {
            s.Body.isKinematic = true;
            // Interpolation is turned off so that setting the transform directly each frame isn't
            // smoothed twice.
            s.Body.interpolation = RigidbodyInterpolation.None;
        }
        // Colliders stay off until the new owner reports the item as resting.
        s.RemoteFlags = ItemFlags.Held;
        SetColliders(s, false);
        s.Buffer.Clear();
    }

    private static void SetColliders(Shared s, bool on)
    {
        // Skips the loop when nothing changes; Update calls this every frame for each copy.
        if (s.CollidersOn == on) return;
        s.CollidersOn = on;
        foreach (var c in s.Colliders) if (c != null) c.enabled = on;
    }

    public static bool Handles(MsgType type) => type is MsgType.ItemSpawn or MsgType.ItemStates
        or MsgType.ItemOwner or MsgType.ItemDespawn or MsgType.PlayerShot;

    public static void OnMessage(ulong from, MsgType type, ref PacketReader r)
    {
        // The host checks that each sender speaks for itself, then forwards the message to the
        // other clients. Clients apply whatever the host sends them.
        var hosting = MultiplayerMod.Session?.Role == Role.Host;
        try
        {
            switch (type)
            {
                case MsgType.ItemSpawn:
                {
                    var m = ItemSpawnMsg.Read(ref r);
                    if (hosting && m.Owner != from) return;
                    if (hosting) Relay(MsgType.ItemSpawn, m.Write, true, except: from);
                    OnSpawn(m);
                    break;
                }
                case MsgType.ItemStates:
                {
                    var m = ItemStatesMsg.Read(ref r);
                    // A peer may only report poses for its own items. Per-item ownership is
                    // checked again in OnStates.
                    if (hosting && m.Owner != from) return;
                    if (hosting) Relay(MsgType.ItemStates, m.Write, false, except: from);
                    OnStates(m);
                    break;
                }
                case MsgType.ItemOwner:
                {
                    var m = ItemOwnerMsg.Read(ref r);
                    if (hosting && m.Owner != from) return;
                    // The owner change goes back to the sender as well, so every peer ends up with
                    // the host's ordering of competing grabs.
                    if (hosting) Relay(MsgType.ItemOwner, m.Write, true, except: 0);
                    OnOwner(m);
                    break;
                }
                case MsgType.ItemDespawn:
                {
                    var m = ItemDespawnMsg.Read(ref r);
                    // A despawn is accepted only from the item's current owner, going by the
                    // host's own ownership table.
                    if (hosting && (!Ownership.TryGetOwner(m.Id, out var o) || o != from)) return;
                    if (hosting) Relay(MsgType.ItemDespawn, m.Write, true, except: from);
                    OnDespawn(m.Id);
                    break;
                }
                case MsgType.PlayerShot:
                {
                    var m = PlayerShotMsg.Read(ref r);
                    if (hosting && m.Shooter != from) return;
                    if (hosting) Relay(MsgType.PlayerShot, m.Write, false, except: from);
                    OnShot(m);
                    break;
                }
            }
        }
        catch (ProtocolException) { throw; }
        catch (Exception e) { MelonLogger.Error($"Item sync: handling {type} failed: {e}"); }
    }

    private static void Relay(MsgType type, Action<PacketWriter> write, bool reliable, ulong except)
    {
        var w = Session!.Begin(type);
        write(w);
        Session.SendToClientsExcept(reliable, except);
    }

    private static void Send(bool reliable)
    {
        if (Session!.Role == Role.Host) Session.SendToClients(reliable);
        else Session.SendToHost(reliable);
    }

    // ---- incoming -------------------------------------------------------------------------------

    private static void OnSpawn(ItemSpawnMsg m)
    {
        // Messages for another scene are ignored, and so are duplicates, such as a SendAllTo
        // arriving after a live spawn.
        if (m.SceneHash != SceneHashNow || Items.ContainsKey(m.Id)) return;

        GameObject go;
        bool instantiated;
        if (m.Template == ItemTemplate.Catalog)
        {
            var prefab = ItemCatalog.Find(m.Key);
            if (prefab is null)
            {
                MelonLogger.Warning($"A friend picked up '{m.Key}', which this game doesn't have (a mod?); you won't see it");
                return;
            }
            go = UnityEngine.Object.Instantiate(prefab, MathUtil.ToU(m.Position), MathUtil.ToU(m.Rotation));
            if (!go.activeSelf) go.SetActive(true);
            go.name = "BMP copy of " + m.Key;
            instantiated = true;
        }
        else
        {
            // Resolve can return null; the check below covers that case.
            go = ScenePaths.Resolve(m.Key)!;
            if (go is null) { MelonLogger.Warning($"Couldn't find shared level object {m.Key}"); return; }
            instantiated = false;
        }

        var s = Track(m, go, instantiated);
        Ownership.Add(s.Id, m.Owner);
        // Our own spawn can come back to us this way, and then it stays unfrozen.
        if (m.Owner != Me) Freeze(s);
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] showing item {s.Id} '{m.Key}' ({m.Template}) owned by {m.Owner}");
    }

    private static void OnStates(ItemStatesMsg m)
    {
        foreach (var st in m.Items)
        {
            if (!Items.TryGetValue(st.Id, out var s)) continue;
            // Poses from anyone but the current owner are stale, and our own items are ours to move.
            if (!Ownership.TryGetOwner(st.Id, out ulong owner) || owner != m.Owner || owner == Me) continue;
            s.Buffer.Add(m.Time, new ItemPose { Position = st.Position, Rotation = st.Rotation });
            s.RemoteFlags = st.Flags;
        }
    }

    private static void OnOwner(ItemOwnerMsg m)
    {
        if (!Items.TryGetValue(m.Id, out var s)) return;
        // Read before SetOwner changes it, so we can tell whether we just lost the item.
        bool mine = Owns(s);
        Ownership.SetOwner(m.Id, m.Owner);
        if (m.Owner == Me)
        {
            if (!mine) TakeOver(s);
        }
        else if (!mine && s.Frozen)
        {
            s.Buffer.Clear();
        }
        else
        {
            // We just lost it, or it was never frozen: freeze it, and release it from our hand if
            // held.
            Freeze(s);
            if (DevOptions.Probe) MelonLogger.Msg($"[probe] item {s.Id} now belongs to {m.Owner}");
        }
    }

    private static void OnDespawn(uint id)
    {
        // Unknown ids are ignored, so a repeated despawn does nothing.
        if (!Items.Remove(id, out var s)) return;
        Ownership.Remove(id);
        Forget(s);
        // The object may already be destroyed; the bookkeeping above still runs either way.
        if (!PlayerRig.IsAlive(s.Go)) return;
        if (s.Instantiated)
        {
            UnityEngine.Object.Destroy(s.Go);
        }
        else
        {
            // Hand it back to the world as it was.
            if (s.Body is not null) s.Body.isKinematic = false;
            SetColliders(s, true);
        }
    }

    private static void Forget(Shared s)
    {
        if (PlayerRig.IsAlive(s.Go)) ByObject.Remove(s.Go.GetInstanceID());
        if (PlayerRig.IsAlive(s.Grabbable)) ByObject.Remove(s.Grabbable.gameObject.GetInstanceID());
    }

    // ---- bullets --------------------------------------------------------------------------------

    public static void AfterFire(HVRGunBase gun, UnityEngine.Vector3 direction)
    {
        if (!Connected) return;
        var grabbable = gun.GetComponentInParent<HVRGrabbable>();
        uint itemId = 0;
        if (grabbable is not null && ByObject.TryGetValue(grabbable.gameObject.GetInstanceID(), out var s))
        {
            // Shots from a gun owned by someone else aren't sent, so each shot is reported only
            // once, by its owner.
            if (!Owns(s)) return; // not ours: its owner reports its shots
            itemId = s.Id;
        }
        var muzzle = gun.BulletOrigin != null ? gun.BulletOrigin : gun.transform;
        var w = Session!.Begin(MsgType.PlayerShot);
        new PlayerShotMsg
        {
            Shooter = Me,
            ItemId = itemId,
            Origin = MathUtil.ToN(muzzle.position),
            Direction = MathUtil.ToN(direction),
            Speed = gun.BulletSpeed,
        }.Write(w);
        // Unreliable: a lost shot only loses its sound and tracer.
        Send(false);
    }

    private static void OnShot(PlayerShotMsg m)
    {
        // Shots not tied to a shared item have nothing to replay here.
        if (m.ItemId == 0 || !Items.TryGetValue(m.ItemId, out var s) || !PlayerRig.IsAlive(s.Go)) return;
        var gun = s.Go.GetComponentInChildren<HVRGunBase>(includeInactive: true);
        if (gun is null) return;
        var sounds = gun.GetComponentInChildren<HVRGunSounds>(includeInactive: true);
        try { if (sounds != null) sounds.PlayGunFire(); }
        catch (Exception e) { MelonLogger.Warning($"Gun sound failed: {e.Message}"); }
        Tracer(gun.BulletPrefab, m);
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] {m.Shooter} fired item {m.ItemId}");
    }

    /// <summary>Only a visual: the gun's bullet prefab with its scripts and colliders switched off,
    /// flying straight from the muzzle for a moment.</summary>
    private static void Tracer(GameObject? prefab, PlayerShotMsg m)
    {
        if (prefab is null) return;
        // A near-zero direction can't be normalized, so the tracer falls back to world forward.
        var forward = m.Direction.Length() > 0.001f ? Vector3.Normalize(m.Direction) : Vector3.UnitZ;
        var rot = MathUtil.ToU(PoseMath.LookRotation(forward, Vector3.UnitY));
        var go = UnityEngine.Object.Instantiate(prefab, MathUtil.ToU(m.Origin), rot);
        foreach (var c in go.GetComponentsInChildren<Component>(includeInactive: true))
        {
            if (c is null) continue;
            if (c.TryCast<Collider>() is { } col) col.enabled = false;
            if (c.TryCast<MonoBehaviour>() is { } mb) mb.enabled = false;   // no Update/FixedUpdate driving it
        }
        if (!go.activeSelf) go.SetActive(true);
        var body = go.GetComponent<Rigidbody>();
        if (body is not null)
        {
            body.isKinematic = false;
            body.useGravity = false;
            // At least 50 units per second, so a slow or zero BulletSpeed still shows a visible
            // streak before it is destroyed after 1.5 s.
            body.linearVelocity = MathUtil.ToU(forward * Math.Max(m.Speed, 50f));
        }
        UnityEngine.Object.Destroy(go, 1.5f);
    }

    // ---- outgoing -------------------------------------------------------------------------------

    public static void Update(float dt)
    {
        if (Session is null || Items.Count == 0) return;
        try
        {
            float now = UnityEngine.Time.unscaledTime;
            List<Shared>? dead = null;
            foreach (var s in Items.Values)
            {
                // Dead items are collected here and removed after the loop, since Items can't
                // change while it is being enumerated.
                if (!PlayerRig.IsAlive(s.Go)) { (dead ??= new()).Add(s); continue; }
                if (Owns(s))
                {
                    // The owner's own physics drives its items; their poses go out in SendStates.
                    continue;
                }
                else
                {
                    // A friend's item: keep it out of the way and follow them. Doing this every frame
                    // is what stops us tugging back the instant their hand lets go.
                    if (s.Body != null && !s.Body.isKinematic) s.Body.isKinematic = true;
                    // A resting copy can be touched and grabbed; a moving or held one passes
                    // through everything.
                    SetColliders(s, (s.RemoteFlags & ItemFlags.Resting) != 0);
                    if (s.Buffer.TrySample(dt, out var p))
                    {
                        s.Go.transform.position = MathUtil.ToU(p.Position);
                        s.Go.transform.rotation = MathUtil.ToU(p.Rotation);
                    }
                }
            }

            // Items that are gone from the world: forget them, and tell the others if they were ours.
            if (dead is not null) foreach (var s in dead)
            {
                bool mine = Owns(s);
                Items.Remove(s.Id);
                Ownership.Remove(s.Id);
                // Only the root's entry is removed here, because the grabbable's object is gone
                // too.
                ByObject.Remove(s.Go.GetInstanceID());
                // Only the owner announces a despawn, so peers don't send duplicates.
                if (mine && Connected)
                {
                    var w = Session.Begin(MsgType.ItemDespawn);
                    new ItemDespawnMsg { Id = s.Id }.Write(w); Send(true);
                }
            }

            if (Connected && now >= _nextStates)
            {
                // Scheduled from now rather than from the last due time, so a stall doesn't cause
                // a burst of catch-up sends.
                _nextStates = now + StateInterval;
                SendStates(now);
            }
        }
        catch (Exception e) { MelonLogger.Error($"Item sync update failed: {e}"); }
    }

    private static void SendStates(float now)
    {
        // The time comes from MultiplayerMod.Now, a shared clock, because receivers buffer the
        // poses by it; unscaledTime is used only for local resend timing.
        var msg = new ItemStatesMsg { Owner = Me, Time = MultiplayerMod.Now };
        void Flush()
        {
            if (msg.Items.Count == 0) return;
            var w = Session!.Begin(MsgType.ItemStates);
            msg.Write(w); Send(false);
            msg.Items.Clear();
        }

        foreach (var s in Items.Values)
        {
            if (!Owns(s) || !PlayerRig.IsAlive(s.Go)) continue;
            var flags = ItemFlags.None;
            if (s.Grabbable is not null && s.Grabbable.IsHandGrabbed) flags |= ItemFlags.Held;
            else if (s.Body is null || s.Body.isKinematic || s.Body.IsSleeping()
                     || MathUtil.ToN(s.Body.linearVelocity).Length() < 0.05f) flags |= ItemFlags.Resting;
            if (DevOptions.Probe && flags != s.LastSentFlags) MelonLogger.Msg($"[probe] our item {s.Id} is now {flags} (socketed={s.Grabbable?.IsSocketed})");

            // Moving or held items go out every time; resting ones when their flags change and then
            // once a second, so a lost packet doesn't leave a copy in the wrong place for good.
            if ((flags & ItemFlags.Resting) == 0 || s.LastSentFlags != flags || now - s.LastSent >= RestingResend)
            {
                s.LastSent = now; s.LastSentFlags = flags;
                msg.Items.Add(new ItemState { Id = s.Id, Flags = flags,
                    Position = MathUtil.ToN(s.Go.transform.position),
                    Rotation = MathUtil.ToN(s.Go.transform.rotation) });
                if (msg.Items.Count == MaxStatesPerPacket) Flush();
            }
        }
        Flush();
    }

    /// <summary>A client has just come in: send it everything we track, with its current owner and
    /// where it is now.</summary>
    public static void SendAllTo(ulong client)
    {
        if (Session is null || Session.Role != Role.Host) return;
        foreach (var s in Items.Values)
        {
            if (!Ownership.TryGetOwner(s.Id, out ulong owner)) continue;
            // The stored spawn message is updated to the current owner and pose, so a late joiner
            // places the item where it is now.
            s.Spawn.Owner = owner;
            s.Spawn.Position = MathUtil.ToN(s.Go.transform.position);
            s.Spawn.Rotation = MathUtil.ToN(s.Go.transform.rotation);
            var w = Session.Begin(MsgType.ItemSpawn);
            s.Spawn.Write(w); Session.SendToClients(true, client);
            // So that the resting ones are announced again now: this client might not have known
            // about them until now.
            s.LastSent = -100;
        }
    }

    /// <summary>A peer has left: their items go to the host, which takes them over. Without this
    /// they would stay frozen on everyone else's machine.</summary>
    public static void OnPeerLeft(ulong id)
    {
        if (Session is null) return;
        // A client hands the leaver's items to the host's id. Only the host runs TakeOver for
        // them.
        ulong heir = Session.Role == Role.Host ? Me : Session.HostId;
        foreach (uint itemId in Ownership.Reassign(id, heir))
        {
            if (heir == Me && Items.TryGetValue(itemId, out var s)) TakeOver(s);
        }
    }

    public static void OnSceneLoaded()
    {
        // Instance ids and scene paths don't carry over to a new scene, so all tracking is
        // dropped.
        Items.Clear();
        ByObject.Clear();
        Ownership.Clear();
        ItemCatalog.Forget();
    }

    /// <summary>The session is over: leave nothing frozen in the world, and don't hand anything over
    /// (the session is already gone).</summary>
    public static void OnSessionEnded()
    {
        foreach (var s in Items.Values)
        {
            // Our own items are left as they are, because they are already simulated normally.
            if (!Owns(s) && PlayerRig.IsAlive(s.Go))
            {
                if (s.Instantiated) UnityEngine.Object.Destroy(s.Go);
                else
                {
                    if (s.Body is not null) s.Body.isKinematic = false;
                    SetColliders(s, true);
                }
            }
        }
        Items.Clear(); ByObject.Clear(); Ownership.Clear();
    }
}
