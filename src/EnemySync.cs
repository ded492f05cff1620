using System.Collections.Generic;
using BrutalistickMP.Core;
using MelonLoader;
using UnityEngine;

namespace BrutalistickMP;

/// <summary>
/// Enemies and the kills they make.
///
/// The host runs the enemies. Friends build copies of them from the seed the host rolled, and
/// those copies only move to the poses the host sends.
/// </summary>
static class EnemySync
{
    const float StateInterval = 0.05f;        // 20 per second
    const int MaxStatesBytes = 1100;
    // Long enough for things the host did on registration to settle before we count it sent.
    const float ManifestDelay = 0.25f;

    /// <summary>The seed a friend's spawn gun reports when it asked the host to spawn instead.</summary>
    public const int SpawnSentToHost = -1;

    static readonly System.Random Seeds = new();

    static Session? Session => MultiplayerMod.Session;
    static bool IsHost => Session?.Role == Role.Host;
    static bool IsClient => Session?.Role == Role.Client;

    /// <summary>Machines build different copies, so give them what the host rolled.</summary>
    static int? _forcedSeed;
    /// <summary>Who rolled what, so whatever wraps each enemy builds to the same numbers too.</summary>
    static readonly Dictionary<int, (int Seed, int EnemNum)> Origins = new();
    /// <summary>The seed the last enemy was built on.</summary>
    static int _seedInUse;

    // -- host --
    sealed class HostEnemy
    {
        public ushort NetId;
        public GameObject Root = null!;
        public Il2CppActiveRagdoll.StickHealth Health = null!;
        public Transform[] Bones = [];
        public EnemySpawnMsg? Spawn;            // built once it's announced
        public float RegisteredAt;
        public bool DeathSent;

        /// <summary>Its seed is known, so friends can build the same enemy.</summary>
        public bool CanReplicate;
        public int Seed;
        public int EnemNum;
        /// <summary>Our copy of this prefab's name, when it wasn't from the wave spawner.</summary>
        public string? Prefab;
    }

    static readonly Dictionary<ushort, HostEnemy> HostEnemies = new();
    static readonly Dictionary<int, HostEnemy> HostByRoot = new();
    static ushort _nextNetId = 1;
    static readonly PacketWriter Scratch = new(1500);

    /// <summary>
    /// The seed that goes ahead of us has to be the game's exact next seed, or the prefabs come out
    /// differently from the ones that were spawned.
    /// </summary>
    public static void BeforeInstantiate()
    {
        // A friend building a puppet gets the host's seed here; otherwise a fresh one. Seeding
        // Unity's generator just before the prefab is made is what lets both machines roll the
        // same parts.
        _seedInUse = _forcedSeed ?? Seeds.Next();
        UnityEngine.Random.InitState(_seedInUse);
    }

    /// <summary>
    /// Whatever else wraps an enemy as it comes out has to believe it has the seed that enemy was
    /// born with, or it will pick differently from the enemy's own pick and change what we receive.
    /// </summary>
    public static void AfterInstantiate(int enemNum, GameObject enemy)
    {
        // Keyed by instance id so later cosmetic scripts under this root can find the seed it was
        // born with.
        if (enemy != null) Origins[enemy.GetInstanceID()] = (_seedInUse, enemNum);
    }

    public static void BeforeCosmeticStart(Component c, int salt)
    {
        // Each cosmetic script mixes its own salt into the enemy's seed, so two scripts on one
        // enemy don't draw the same numbers, yet each matches its twin on the other machine.
        if (Origins.TryGetValue(c.transform.root.gameObject.GetInstanceID(), out var o))
            UnityEngine.Random.InitState(o.Seed ^ salt);
    }

    /// <summary>Put each new enemy on the wire, and give friends the bodies they need to block or catch it.</summary>
    public static void AfterSpawn(Il2Cpp.EnemyWaveSpawner spawner)
    {
        if (!IsHost) return;
        var healths = spawner.stickHealthScripts;
        if (healths == null) return;
        for (int i = 0; i < healths.Count; i++)
        {
            var h = healths[i];
            if (h == null) continue;
            var root = h.transform.root.gameObject;
            if (HostByRoot.ContainsKey(root.GetInstanceID())) continue;
            Register(root, h);
        }
    }

    /// <summary>
    /// Before the spawn gun fires. A friend asks the host to spawn it instead; the host rolls a seed
    /// for the new item, so both machines build it alike.
    /// </summary>
    public static bool BeforeSpawnGun(Il2Cpp.SpawnGunManager gun, out int seed)
    {
        seed = 0;
        var info = gun.currentSpawnableItem;
        if (info == null || info.spawnableType != Il2Cpp.SpawnableItemInfo.SpawnableType.Enemy || info.itemPrefab == null)
            return true;
        if (IsClient)
        {
            var w = Session!.Begin(MsgType.EnemySpawnRequest);
            new EnemySpawnRequestMsg
            {
                Prefab = info.itemPrefab.name,
                Position = gun.spawnableTargetPos.ToN(),
                Yaw = gun.currentRotation,
            }.Write(w);
            Session.SendToHost(true);
            MultiplayerMod.Toast("Spawning it in the host's game...");
            seed = SpawnSentToHost;
            return false;
        }
        seed = Seeds.Next(1, int.MaxValue);
        UnityEngine.Random.InitState(seed);
        return true;
    }

    public static void AfterSpawnGun(Il2Cpp.SpawnGunManager gun, int seed)
    {
        if (seed <= 0 || !IsHost) return;
        var items = gun.spawnedItems;
        if (items == null || items.Count == 0) return;
        var go = items[items.Count - 1];
        var info = gun.currentSpawnableItem;
        if (go == null || info?.itemPrefab == null) return;
        RegisterPrefabEnemy(go, info.itemPrefab.name, seed);
    }

    /// <summary>
    /// A friend picked an enemy to spawn. We make it here too, with a seed we roll, and share it
    /// like our own.
    ///
    /// The prefab arrives as its name. A prefab this game doesn't have is quietly not spawned
    /// rather than crashing.
    /// </summary>
    static void OnSpawnRequest(EnemySpawnRequestMsg m)
    {
        var prefab = ItemCatalog.Find(m.Prefab);
        if (prefab == null)
        {
            MelonLogger.Warning($"A friend tried to spawn '{m.Prefab}', which this game doesn't have");
            return;
        }
        var seed = Seeds.Next(1, int.MaxValue);
        UnityEngine.Random.InitState(seed);
        var go = UnityEngine.Object.Instantiate(prefab, m.Position.ToU(),
            UnityEngine.Quaternion.Euler(0, m.Yaw, 0));
        if (!go.activeSelf) go.SetActive(true);
        RegisterPrefabEnemy(go, m.Prefab, seed);
    }

    /// <summary>A spawned prefab enemy: register it with the seed it was built on, by prefab name.</summary>
    static void RegisterPrefabEnemy(GameObject go, string prefab, int seed)
    {
        // Not every prefab the spawn gun hands out is an enemy.
        var health = go.GetComponentInChildren<Il2CppActiveRagdoll.StickHealth>(true);
        if (health == null || HostByRoot.ContainsKey(go.GetInstanceID())) return;
        Origins[go.GetInstanceID()] = (seed, -1);
        Register(go, health);
        HostByRoot[go.GetInstanceID()].Prefab = prefab;
    }

    /// <summary>Send each new enemy's look as our own copy ended up, so ones we never saw show right.</summary>
    static void Register(GameObject root, Il2CppActiveRagdoll.StickHealth stick)
    {
        var enemy = new HostEnemy
        {
            NetId = _nextNetId++,
            Root = root,
            Health = stick,
            RegisteredAt = UnityEngine.Time.unscaledTime
        };
        // The id wraps past 65535 to 0; 0 is skipped, so ids run 1..65535 and then reuse.
        if (_nextNetId == 0) _nextNetId = 1;
        // Only enemies whose seed was recorded can be rebuilt by friends; the rest are tracked
        // here but never announced.
        if (Origins.TryGetValue(root.GetInstanceID(), out var o))
        {
            enemy.CanReplicate = true;
            enemy.Seed = o.Seed;
            enemy.EnemNum = o.EnemNum;
        }
        else MelonLogger.Warning($"Enemy '{root.name}' wasn't made by the wave spawner; friends won't see it");
        HostEnemies[enemy.NetId] = enemy;
        HostByRoot[root.GetInstanceID()] = enemy;
    }

    static void Announce(HostEnemy e)
    {
        var bones = new List<Transform>();
        var paths = new List<string>();
        foreach (var rb in e.Root.GetComponentsInChildren<Rigidbody>(false))
        {
            // Kinematic bodies are skipped, so only the ones physics moves are streamed.
            if (rb == null || rb.isKinematic) continue;
            // The bone count has to fit in a byte, so at most 255 bodies are shared; the rest are
            // left out of the pose stream.
            if (bones.Count == 255) break;
            bones.Add(rb.transform);
            paths.Add(Paths.Of(rb.transform, e.Root.transform));
        }
        e.Bones = bones.ToArray();

        // Identified from the spawner so the copy knows what it was made from, which is what lets
        // ours come out with the armor and hair the original had. A spawn by the gun is from its
        // own gun prefab rather than the spawner, and when we made it we already have its name.
        PrefabRef? prefab = null;
        var spawner = FindSpawner();
        // A name from the gun or a friend's request takes precedence; the spawner is only asked
        // about wave enemies.
        if (spawner != null && e.Prefab == null) prefab = EnemyCatalog.Identify(spawner, e.Root);

        e.Spawn = new EnemySpawnMsg
        {
            NetId = e.NetId,
            Template = e.Prefab != null ? EnemyTemplate.Prefab : EnemyTemplate.Spawner,
            ScenePath = e.Prefab ?? "",
            EnemNum = e.EnemNum,
            Seed = e.Seed,
            PrefabKind = prefab.HasValue ? (byte)prefab.Value.Kind : (byte)255,
            PrefabIndex = (ushort)(prefab?.Index ?? ushort.MaxValue),
            LookHash = EnemyCatalog.LookHash(e.Root),
            Bones = paths.ToArray()
        };

        MelonLogger.Msg($"Sharing enemy {e.NetId} '{e.Root.name}' ({bones.Count} bodies)");
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] host enemy {e.NetId} seed {e.Seed}: {EnemyCatalog.Extras(e.Root)}");
        // Zero means all clients.
        SendSpawn(e, 0);
    }

    static void SendSpawn(HostEnemy e, ulong onlyTo)
    {
        if (e.Spawn == null) return;
        var w = Session!.Begin(MsgType.EnemySpawn);
        e.Spawn.Write(w);
        Session.SendToClients(true, onlyTo);

        // An enemy can die before its first bodies arrive; say so here or they stand forever.
        if (e.Health.isDead)
        {
            var d = Session.Begin(MsgType.EnemyDied);
            new EnemyDiedMsg { NetId = e.NetId, Cause = (byte)e.Health.causeOfDeath }.Write(d);
            Session.SendToClients(true, onlyTo);
        }
    }

    /// <summary>A friend who arrives late needs every enemy standing and every light on.</summary>
    public static void SendAllTo(ulong client)
    {
        if (!IsHost) return;
        foreach (var e in HostEnemies.Values) SendSpawn(e, client);
        var w = Session!.Begin(MsgType.WaveState);
        _lastWave.Write(w);
        Session.SendToClients(true, client);
        ItemSync.SendAllTo(client);
    }

    static void HostUpdate()
    {
        var now = UnityEngine.Time.unscaledTime;
        UpdateGrabs();

        // Reap, and announce the ones that have settled.
        List<HostEnemy>? reap = null;
        foreach (var e in HostEnemies.Values)
        {
            // Destroyed or disabled roots are collected first and removed after the loop, since
            // the dictionary can't change while it's being enumerated.
            if (!PlayerRig.IsAlive(e.Root) || !e.Root.activeInHierarchy)
            {
                (reap ??= []).Add(e);
                continue;
            }
            // Announcing waits ManifestDelay after registration, e.g. registered at 10.00s,
            // announced on the first frame at or after 10.25s.
            if (e.Spawn == null && e.CanReplicate && now - e.RegisteredAt >= ManifestDelay) Announce(e);
            if (e.Spawn != null && !e.DeathSent && e.Health.isDead)
            {
                e.DeathSent = true;
                var w = Session!.Begin(MsgType.EnemyDied);
                new EnemyDiedMsg { NetId = e.NetId, Cause = (byte)e.Health.causeOfDeath }.Write(w);
                Session.SendToClients(true);
            }
        }
        if (reap != null)
            foreach (var e in reap)
            {
                HostEnemies.Remove(e.NetId);
                HostByRoot.Remove(e.Root.GetInstanceID());
                // Friends only hear of a despawn for enemies they were told about.
                if (e.Spawn != null)
                {
                    var w = Session!.Begin(MsgType.EnemyDespawn);
                    new EnemyDespawnMsg { NetId = e.NetId }.Write(w);
                    Session.SendToClients(true);
                }
            }

        // With nobody connected, states and wave checks are skipped, and the timers don't advance
        // either.
        if (Session!.Peers.Count == 0) return;

        if (now >= _nextStates)
        {
            _nextStates = now + StateInterval;
            _statesTick++;
            SendStates();
        }

        // The wave state is polled twice a second and sent only when it changed.
        if (now >= _nextWaveCheck)
        {
            _nextWaveCheck = now + 0.5f;
            var w = ReadWave();
            if (!w.Equals(_lastWave))
            {
                _lastWave = w;
                var writer = Session.Begin(MsgType.WaveState);
                w.Write(writer);
                Session.SendToClients(true);
            }
        }
    }

    static float _nextStates;
    static int _statesTick;
    static WaveStateMsg _lastWave;
    static float _nextWaveCheck;

    static void SendStates()
    {
        // Split on the byte count we'll actually encode, because that's what must fit.
        void Flush(EnemyStatesMsg m)
        {
            var w = Session!.Begin(MsgType.EnemyStates);
            m.Write(w);
            Session.SendToClients(false);
        }

        var batch = new EnemyStatesMsg { Time = MultiplayerMod.Now };
        // Five bytes is taken as the batch's own overhead before any enemy is added.
        int used = 5;
        foreach (var e in HostEnemies.Values)
        {
            // Dead enemies still move, but only every fourth tick.
            if (e.Spawn == null) continue;
            // With 20 ticks a second this sends a dead enemy 5 times a second.
            if (e.Health.isDead && _statesTick % 4 != 0) continue;
            var state = new EnemyState
            {
                NetId = e.NetId,
                Flags = e.Health.isDead ? EnemyFlags.Dead : EnemyFlags.None,
                Bones = new BonePose[e.Bones.Length],
            };
            for (int i = 0; i < e.Bones.Length; i++)
            {
                var t = e.Bones[i];
                // A destroyed bone still takes its slot as a default pose, so the indices stay
                // aligned with the friend's bone list.
                if (!PlayerRig.IsAlive(t)) continue;
                state.Bones[i] = new BonePose { Position = t.position.ToN(), Rotation = t.rotation.ToN(), Active = t.gameObject.activeInHierarchy };
            }

            int size = EnemyStatesMsg.SizeOf(state);
            // A batch is flushed before it would pass 1100 bytes, but never while empty, so one
            // oversized enemy still goes out alone.
            if (used + size > MaxStatesBytes && batch.Enemies.Count > 0)
            {
                Flush(batch);
                // Each split batch keeps the same timestamp, so the friend interpolates them as
                // one moment.
                batch = new() { Time = batch.Time };
                used = 5;
            }
            batch.Enemies.Add(state);
            used += size;
        }
        if (batch.Enemies.Count > 0) Flush(batch);
    }

    /// <summary>
    /// How far along the game's own wave is. Plain value reads, restored wholesale on the peers.
    /// </summary>
    static WaveStateMsg ReadWave()
    {
        var k = Il2Cpp.KillCounterScript.instanceOfThis;
        var s = FindSpawner();
        // Without a kill counter the default state is returned, and HostUpdate compares against
        // that like any other.
        if (k == null) return default;
        return new WaveStateMsg
        {
            Kills = k.killsCounted,
            BallisticKills = k.ballisticKillsCounted,
            HeadshotKills = k.headshotKillsCounted,
            MeleeKills = k.meleeKillsCounted,
            DecapitationKills = k.decapitationKillsCounted,
            DismemberKills = k.dismemberKillsCounted,
            AllBreachEnemiesKilled = s != null && s.allBreachEnemiesKilled,
        };
    }

    static void OnClientDamage(EnemyDamageMsg m)
    {
        if (!HostEnemies.TryGetValue(m.NetId, out var e) || e.Health.isDead) return;
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] friend's damage on enemy {m.NetId}: {(Il2CppActiveRagdoll.StickHealth.DamageType)m.DamageType} {m.Amount} at {m.Region}");
        var bridge = Paths.Resolve(e.Root.transform, m.BridgePath)?.GetComponent<Il2CppActiveRagdoll.ColliderBridge>();
        e.Health.ReceivedGeneralDamage(m.Amount, (Il2CppActiveRagdoll.StickHealth.DamageType)m.DamageType, m.Region, bridge);
        // ReceivedGeneralDamage takes no consciousness or throat-slit input, so they're written
        // onto the entry it just queued; the struct is copied, edited and stored back.
        if (m.ConsciousnessAmount != 0f || m.ThroatSlit)
        {
            var list = e.Health.damageInfoList;
            if (list != null && list.Count > 0)
            {
                var last = list[list.Count - 1];
                last.consciousnessDamageAmount = m.ConsciousnessAmount;
                last.isThroatSlit = m.ThroatSlit;
                list[list.Count - 1] = last;
            }
        }
    }

    static void OnClientBullet(ulong from, EnemyBulletMsg m)
    {
        if (!HostEnemies.TryGetValue(m.NetId, out var e)) return;
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] friend's bullet {m.Event} on enemy {m.NetId} ({m.Damage} dmg), health before {e.Health.StickCurrentHealth}");
        var bone = Paths.Resolve(e.Root.transform, m.BridgePath);
        var bridge = bone?.GetComponent<Il2CppActiveRagdoll.ColliderBridge>();
        if (bone == null || bridge == null) return;

        var pos = bone.TransformPoint(m.LocalPosition.ToU());
        var dir = bone.TransformDirection(m.LocalDirection.ToU());
        var normal = bone.TransformDirection(m.LocalNormal.ToU());

        // Set while the friend's hit replays, so AfterHostBullet doesn't echo it back as a host
        // hit; cleared in finally even if the game throws.
        _replaying = true;
        try
        {
            if (m.Event == BulletEvent.Hit)
            {
                bridge.HitByBullet(m.Damage, m.Caliber, pos, dir, normal, m.Gore);
                var rb = bridge.GetComponent<UnityEngine.Rigidbody>() ?? bridge.GetComponentInParent<UnityEngine.Rigidbody>();
                if (rb != null && m.Force > 0f)
                    rb.AddForceAtPosition((dir.ToN() * System.Math.Min(m.Force, 500f)).ToU(), pos, UnityEngine.ForceMode.Impulse);
            }
            else
            {
                bridge.ExitedBullet(pos, normal, m.Caliber, dir, m.Gore);
            }
        }
        finally { _replaying = false; }

        // Everyone else sees it too.
        var w = Session!.Begin(MsgType.EnemyBulletFx);
        m.Write(w);
        foreach (var p in Session.Peers.Values)
            if (p.Direct && p.Id != from) Session.SendToClients(true, p.Id);
    }

    static void OnClientImpulse(EnemyImpulseMsg m)
    {
        if (!HostEnemies.TryGetValue(m.NetId, out var e)) return;
        var bone = Paths.Resolve(e.Root.transform, m.BonePath);
        var rb = bone?.GetComponent<UnityEngine.Rigidbody>();
        if (bone == null || rb == null) return;

        // A vector's length can be anything at all off the wire.
        var force = m.Impulse;
        // Capped at 200, keeping direction; a zero vector never reaches Normalize because its
        // length isn't over 200.
        if (force.Length() > 200f) force = System.Numerics.Vector3.Normalize(force) * 200f;
        rb.AddForceAtPosition(force.ToU(), bone.TransformPoint(m.LocalPoint.ToU()),
            UnityEngine.ForceMode.Impulse);
    }

    public static void AfterHostBullet(Il2CppActiveRagdoll.ColliderBridge bridge, BulletEvent ev, float damage, string caliber,
        UnityEngine.Vector3 pos, UnityEngine.Vector3 dir, UnityEngine.Vector3 normal, float gore)
    {
        // Skipped while replaying a friend's bullet, since OnClientBullet sends that one itself.
        if (!IsHost || _replaying || Session!.Peers.Count == 0) return;
        if (!HostByRoot.TryGetValue(bridge.transform.root.gameObject.GetInstanceID(), out var e) || e.Spawn == null) return;
        var t = bridge.transform;

        // The kill count comes separately in the wave state.
        var w = Session.Begin(MsgType.EnemyBulletFx);
        new EnemyBulletMsg
        {
            NetId = e.NetId,
            BridgePath = Paths.Of(t, e.Root.transform),
            Event = ev,
            Damage = damage,
            Caliber = caliber ?? "",
            // Relative to the bone rather than world: our copy may stand somewhere else.
            LocalPosition = t.InverseTransformPoint(pos).ToN(),
            LocalDirection = t.InverseTransformDirection(dir).ToN(),
            LocalNormal = t.InverseTransformDirection(normal).ToN(),
            Gore = gore,
        }.Write(w);
        Session.SendToClients(true);
    }

    public static void AfterHostShot(Il2Cpp.StickGunManager gun)
    {
        if (!IsHost || Session!.Peers.Count == 0 || gun.bulletSpawnTransform == null) return;
        if (!HostByRoot.TryGetValue(gun.transform.root.gameObject.GetInstanceID(), out var e) || e.Spawn == null) return;
        var t = gun.bulletSpawnTransform;
        var w = Session.Begin(MsgType.EnemyShot);
        new EnemyShotMsg
        {
            NetId = e.NetId,
            Position = t.position.ToN(),
            Rotation = t.rotation.ToN(),
            Velocity = t.forward.ToN() * gun.bulletSpeed,
        }.Write(w);
        // Unreliable: a lost shot effect isn't worth a resend.
        Session.SendToClients(false);
    }

    public static bool IsHostEnemy(GameObject root) => HostByRoot.ContainsKey(root.GetInstanceID());

    /// <summary>For the overlay.</summary>
    public static int SharedCount => HostEnemies.Count;
    public static int PuppetCount => Puppets.Count;

    /// <summary>Enemies the host knows about, for player shots to hit on this machine.</summary>
    public static IEnumerable<Il2CppActiveRagdoll.StickHealth> HostEnemyHealth()
    {
        foreach (var e in HostEnemies.Values)
            if (PlayerRig.IsAlive(e.Health)) yield return e.Health;
    }

    /// <summary>
    /// A friend must not spawn their own copies: the host's bodies would appear beside them.
    /// </summary>
    public static bool AllowLocalSpawning() => !IsClient;

    /// <summary>True while we're building a copy of a host enemy ourselves.</summary>
    public static bool BuildingPuppet => _buildingPuppet;

    /// <summary>True for copies we built from the host's word, rather than our own enemies.</summary>
    public static bool IsPuppet(GameObject root) => PuppetByRoot.ContainsKey(root.GetInstanceID());

    // -- client --
    sealed class Puppet
    {
        public ushort NetId;
        public GameObject Root = null!;
        public Il2CppActiveRagdoll.StickHealth Health = null!;
        public Transform[] Bones = [];
        public readonly SnapshotBuffer<BonePose[]> Buffer = new(BonePoses.Lerp) { InterpolationDelay = 0.12f };
        public Rigidbody[] Bodies = [];
        /// <summary>Which bones went inactive because of us, so only those get turned back on.</summary>
        public bool[] HiddenByUs = [];
        public float NextFreeze;
        public int LookHash;
        public float LookCheckAt;
        public bool Dead;
        public float NextImpulse;
    }

    static readonly Dictionary<ushort, Puppet> Puppets = new();
    static readonly Dictionary<int, Puppet> PuppetByRoot = new();

    /// <summary>
    /// Disabled on a puppet because it would move or harm things that aren't ours to move or harm.
    /// </summary>
    static readonly HashSet<string> PuppetDisables = new()
    {
        "StickHealth", "EnemyAIManager", "EnemyInfectionManager", "ZombieAttackingManager",
        "ZombieAttackTrigger", "ZombieSwipeAttackManager", "ZombieGrabScript", "GrabScript",
        "GrabRangeTrigger", "HandIKSmooth", "HeadIKSmooth", "StickBodyAnimator",
        "JointBreakerTreeManager", "EnemyVoiceManager", "MovementBasic", "EnemyFOV", "EnemyFOV2",
        "StickGunManager", "StickRifleManager", "EnemyMeleeManager",
        "ActRagJoint", "ActRagHipJoint", "ActRagJointWorld", "StickJointBreaker", "TimeStopManager",
        "FootStepManager", "EnemyDoorOpener", "EnemyListener", "EnemyPatrol", "IKLegMovement",
        "InverseKinematicsGecko", "DisableCollisionWithPlayer",
        "Animator", "NavMeshAgent", "HVRTriggerButtonEvents", "SpriteBillboardToMainCamera",
    };

    // -- carrying the host's enemies --
    //
    // Friends can carry the host's enemies. The host runs a joint and a grip for whoever is
    // carrying one, and moves the grip to that friend's hand.
    sealed class LocalGrab
    {
        public ushort NetId;
        public int Root;
    }

    // Indexed 0 = left, 1 = right, to match the grabber.
    static readonly LocalGrab?[] MyGrabs = new LocalGrab?[2];

    sealed class RemoteGrab
    {
        public HostEnemy Enemy = null!;
        public ConfigurableJoint? Joint;
        public UnityEngine.GameObject? Grip;
        public Rigidbody? GripBody;
        public System.Numerics.Vector3 Offset;
        public System.Numerics.Vector3 TargetPos;
        public bool HasTarget;
        public System.Numerics.Quaternion TargetRot = System.Numerics.Quaternion.Identity;
    }

    static readonly Dictionary<(ulong Peer, bool Left), RemoteGrab> Grabs = new();

    static bool _replaying;
    static bool _buildingPuppet;
    /// <summary>True while we're applying damage we were told was already applied.</summary>
    static bool _applyingHostFx;
    /// <summary>Set around the game's own slice, by us, while repeating one a friend made.</summary>
    static bool _replayingSlice;

    // -- slicing --
    //
    // A blade passing through a limb decides by its own geometry what's cut, so it can't be
    // replayed as a hit. What it did is sent instead: which limb, on which side of which plane,
    // moving how fast. A stand-in rigidbody goes into the game's own slice method.

    /// <summary>Whether a slice from another machine has been repeated here.</summary>
    public static bool SeenSlice { get; private set; }

    static Il2Cpp.EnemyWaveSpawner? _spawner;

    /// <summary>A stand-in body handed to the game's slice method.</summary>
    static UnityEngine.Rigidbody? _sliceDummy;
    public static UnityEngine.Rigidbody SliceDummy
    {
        get
        {
            // Reused while it lives; rebuilt after a scene unload or destroy.
            if (PlayerRig.IsAlive(_sliceDummy)) return _sliceDummy!;
            var go = new UnityEngine.GameObject("BMP slice stand-in");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Kept far below the level and kinematic so it never touches anything in play.
            go.transform.position = new Vector3(0, -10000, 0);
            _sliceDummy = go.AddComponent<UnityEngine.Rigidbody>();
            _sliceDummy.isKinematic = true;
            _sliceDummy.useGravity = false;
            _sliceDummy.mass = 2f;
            return _sliceDummy;
        }
    }

    /// <summary>Called from the Prefix patch, before a limb of ours is cut.</summary>
    public static void BeforeSlice(Il2Cpp.SliceOnInputCustom slicer, UnityEngine.Plane plane,
        UnityEngine.Vector3 hitPoint, UnityEngine.Vector3 velocity,
        UnityEngine.Rigidbody connected, float reEnableDistance)
    {
        // Skipped while a remote slice is replayed, or the repeat would be sent back out.
        if (_replayingSlice || Session?.IsConnected != true || !slicer.canSlice) return;
        var root = slicer.transform.root.gameObject;
        ushort netId;
        if (IsHost && HostByRoot.TryGetValue(root.GetInstanceID(), out var he) && he.Spawn != null)
            netId = he.NetId;
        else if (IsClient && PuppetByRoot.TryGetValue(root.GetInstanceID(), out var pu))
            netId = pu.NetId;
        else return;

        var part = slicer.transform;
        // The plane goes as a direction and a point on it, both in the limb's own coordinates.
        var n = plane.normal.ToN();
        // Unity's plane holds normal·x + distance = 0, so -normal*distance lies on it; e.g. normal
        // (0,1,0), distance -2 gives the point (0,2,0).
        var p = -n * plane.distance;
        var w = Session!.Begin(MsgType.EnemySlice);
        new EnemySliceMsg
        {
            NetId = netId,
            PartPath = Paths.Of(part, root.transform),
            LocalPlaneNormal = part.InverseTransformDirection(n.ToU()).ToN(),
            LocalPlanePoint = part.InverseTransformPoint(p.ToU()).ToN(),
            LocalHitPoint = part.InverseTransformPoint(hitPoint).ToN(),
            WorldVelocity = velocity.ToN(),
            ConnectedPath = connected != null && connected.transform.IsChildOf(root.transform)
                ? Paths.Of(connected.transform, root.transform) : "",
            ReEnableCollisionDistance = reEnableDistance,
        }.Write(w);
        if (IsHost) Session.SendToClients(true);
        else Session.SendToHost(true);
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] sliced enemy {netId} at '{part.name}'");
    }

    static void OnRemoteSlice(ulong from, EnemySliceMsg m)
    {
        GameObject? root = null;
        if (IsHost && HostEnemies.TryGetValue(m.NetId, out var he)) root = he.Root;
        else if (IsClient && Puppets.TryGetValue(m.NetId, out var pu)) root = pu.Root;
        if (root == null) return;

        var part = Paths.Resolve(root.transform, m.PartPath);
        var slice = part?.GetComponent<Il2Cpp.SliceOnInputCustom>();
        if (part == null || slice == null) return;

        var normal = part.TransformDirection(m.LocalPlaneNormal.ToU());
        var plane = new UnityEngine.Plane(normal, part.TransformPoint(m.LocalPlanePoint.ToU()));
        var connected = string.IsNullOrEmpty(m.ConnectedPath) ? null : Paths.Resolve(root.transform, m.ConnectedPath);
        var cb = connected != null ? connected.GetComponent<UnityEngine.Rigidbody>() : null;

        _replayingSlice = true;
        try
        {
            slice.InitiateSlicing(plane, part.TransformPoint(m.LocalHitPoint.ToU()), m.WorldVelocity.ToU(),
                SliceDummy, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Collider>(0), cb, m.ReEnableCollisionDistance, null);
        }
        finally { _replayingSlice = false; }
        SeenSlice = true;
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] repeated a slice of enemy {m.NetId} at '{part.name}'");

        if (IsHost)
        {
            var w = Session!.Begin(MsgType.EnemySlice);
            m.Write(w);
            // The host passes a friend's slice on to the other friends, but not back to the one
            // who made it.
            Session.SendToClientsExcept(true, from);
        }
    }

    /// <summary>
    /// When our hand takes hold of one of the host's enemies, the host carries it for us: it is
    /// told which part, where on it, and where that is from our controller.
    /// </summary>
    public static void OnLocalGrab(Il2CppHurricaneVR.Framework.Core.HVRGrabbable grabbable,
        Il2CppHurricaneVR.Framework.Core.Grabbers.HVRGrabberBase grabber)
    {
        if (!IsClient) return;
        var hand = grabber.TryCast<Il2CppHurricaneVR.Framework.Core.Grabbers.HVRHandGrabber>();
        if (hand == null) return;
        var root = grabbable.transform.root.gameObject;
        if (!PuppetByRoot.TryGetValue(root.GetInstanceID(), out var p)) return;
        int idx = hand.IsLeftHand ? 0 : 1;
        var part = grabbable.transform;
        var collider = grabbable.GetComponent<Collider>();
        // Held at the point of the part nearest the hand.
        var point = collider != null ? collider.ClosestPoint(hand.transform.position) : part.position;
        var controller = PlayerRig.Controller(hand.IsLeftHand);
        MyGrabs[idx] = new LocalGrab { NetId = p.NetId, Root = root.GetInstanceID() };
        var w = Session!.Begin(MsgType.EnemyGrab);
        new EnemyGrabMsg
        {
            NetId = p.NetId,
            PartPath = Paths.Of(part, root.transform),
            LeftHand = idx == 0,
            Grabbing = true,
            LocalAnchor = part.InverseTransformPoint(point).ToN(),
            ControllerOffset = controller != null ? controller.InverseTransformDirection(point - controller.position).ToN() : default,
        }.Write(w);
        Session.SendToHost(true);
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] took hold of host enemy {p.NetId} by '{part.name}'");
    }

    /// <summary>
    /// When we let go of a host enemy, tell the host to drop its grip for that hand.
    /// </summary>
    public static void OnLocalRelease(Il2CppHurricaneVR.Framework.Core.HVRGrabbable grabbable,
        Il2CppHurricaneVR.Framework.Core.Grabbers.HVRGrabberBase grabber)
    {
        if (!IsClient) return;
        var hand = grabber.TryCast<Il2CppHurricaneVR.Framework.Core.Grabbers.HVRHandGrabber>();
        if (hand == null) return;
        int idx = hand.IsLeftHand ? 0 : 1;
        // Only a release of the same enemy this hand was recorded as holding is reported.
        if (MyGrabs[idx] is not { } g || g.Root != grabbable.transform.root.gameObject.GetInstanceID()) return;
        MyGrabs[idx] = null;
        var w = Session!.Begin(MsgType.EnemyGrab);
        new EnemyGrabMsg { NetId = g.NetId, PartPath = "", LeftHand = idx == 0, Grabbing = false }.Write(w);
        Session.SendToHost(true);
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] let go of host enemy {g.NetId}");
    }

    static float _nextHands;
    static void SendGrabHands(float now)
    {
        if (MyGrabs[0] == null && MyGrabs[1] == null) return;
        if (now < _nextHands) return;
        // Hand positions go out at most 30 times a second, and only while a hand holds a host
        // enemy.
        _nextHands = now + 1f / 30f;

        var left = PlayerRig.Controller(true);
        var right = PlayerRig.Controller(false);
        if (left == null || right == null) return;
        var w = Session!.Begin(MsgType.GrabHands);
        new GrabHandsMsg
        {
            Time = MultiplayerMod.Now,
            LeftPos = left.position.ToN(), LeftRot = left.rotation.ToN(),
            RightPos = right.position.ToN(), RightRot = right.rotation.ToN(),
        }.Write(w);
        Session.SendToHost(false);
    }

    static void OnRemoteGrab(ulong from, EnemyGrabMsg m)
    {
        var key = (from, m.LeftHand);
        // A new grab or a release from the same hand ends any grip that hand already had.
        if (Grabs.Remove(key, out var old)) Release(old);
        if (!m.Grabbing || !HostEnemies.TryGetValue(m.NetId, out var e)) return;
        var bone = Paths.Resolve(e.Root.transform, m.PartPath);
        var rb = bone?.GetComponent<UnityEngine.Rigidbody>();
        if (bone == null || rb == null) return;

        // A joint needs a body on the other end; follow a small invisible one we drive by target,
        // at the anchor it was grabbed by.
        var gripGo = new UnityEngine.GameObject("BMP friend's grip");
        gripGo.transform.position = bone.TransformPoint(m.LocalAnchor.ToU());
        var gripRb = gripGo.AddComponent<UnityEngine.Rigidbody>();
        gripRb.isKinematic = true;

        var joint = bone.gameObject.AddComponent<UnityEngine.ConfigurableJoint>();
        joint.autoConfigureConnectedAnchor = false;
        joint.connectedBody = gripRb;
        joint.anchor = m.LocalAnchor.ToU();
        joint.connectedAnchor = UnityEngine.Vector3.zero;
        // A stiff spring with damping pulls the bone toward the grip; the force cap keeps it from
        // launching the body.
        var drive = new UnityEngine.JointDrive { positionSpring = 3000, positionDamper = 150, maximumForce = 100000 };
        joint.xDrive = drive; joint.yDrive = drive; joint.zDrive = drive;

        Grabs[key] = new RemoteGrab { Enemy = e, Joint = joint, Grip = gripGo, GripBody = gripRb, Offset = m.ControllerOffset };

        // Tell the game the enemy is held, as it would be in a player's hand.
        try { e.Health.IsBeingHeld(true); } catch { }
        if (DevOptions.Probe) MelonLogger.Msg($"[probe] friend {from} grabbed enemy {e.NetId} by '{bone.name}'");
    }

    static void OnGrabHands(ulong from, GrabHandsMsg m)
    {
        if (Grabs.TryGetValue((from, true), out var l)) { l.TargetPos = m.LeftPos; l.TargetRot = m.LeftRot; l.HasTarget = true; }
        if (Grabs.TryGetValue((from, false), out var r)) { r.TargetPos = m.RightPos; r.TargetRot = m.RightRot; r.HasTarget = true; }
    }

    static void UpdateGrabs()
    {
        if (Grabs.Count == 0) return;
        List<(ulong, bool)>? drop = null;
        foreach (var (key, grab) in Grabs)
        {
            // Enemies die and cycle away; a joint we're still driving can be destroyed under us
            // while the direct reference still looks alive. Drop those.
            if (!PlayerRig.IsAlive(grab.Enemy.Root) || grab.Joint == null || !PlayerRig.IsAlive(grab.Joint)) { (drop ??= []).Add(key); continue; }
            if (!grab.HasTarget) continue;
            // The grip sits at the friend's hand plus the grab offset turned by the hand's
            // rotation.
            grab.GripBody!.MovePosition((grab.TargetPos + PoseMath.Rotate(grab.TargetRot, grab.Offset)).ToU());
        }
        if (drop != null) foreach (var k in drop) if (Grabs.Remove(k, out var g)) Release(g);
    }

    static void Release(RemoteGrab g)
    {
        if (g.Joint != null && PlayerRig.IsAlive(g.Joint)) UnityEngine.Object.Destroy(g.Joint);
        if (PlayerRig.IsAlive(g.Grip)) UnityEngine.Object.Destroy(g.Grip);
        if (PlayerRig.IsAlive(g.Enemy.Health)) { try { g.Enemy.Health.IsBeingHeld(false); } catch { } }
    }

    /// <summary>Whoever was carrying an enemy is no longer there to put it down.</summary>
    public static void OnPeerLeft(ulong id)
    {
        // Both hands of the departed friend are released.
        foreach (var left in new[] { true, false })
            if (Grabs.Remove((id, left), out var g)) Release(g);
    }

    static void ReleaseAllGrabs()
    {
        foreach (var g in Grabs.Values) Release(g);
        Grabs.Clear();
        MyGrabs[0] = MyGrabs[1] = null;
    }

    static Il2Cpp.EnemyWaveSpawner? FindSpawner()
    {
        if (PlayerRig.IsAlive(_spawner)) return _spawner;
        var all = UnityEngine.Object.FindObjectsOfType<Il2Cpp.EnemyWaveSpawner>(true);
        _spawner = all.Length > 0 ? all[0] : null;
        return _spawner;
    }

    static void OnSpawn(EnemySpawnMsg m)
    {
        // A repeated spawn, such as after a resync, doesn't build a second copy.
        if (Puppets.ContainsKey(m.NetId)) return;
        var spawner = FindSpawner();

        GameObject root;
        if (m.Template == EnemyTemplate.Prefab)
        {
            // Only built when we're in the host's scene.
            if (MissionSync.HostScene != MultiplayerMod.CurrentScene) return;
            root = BuildFromPrefab(m)!;
            if (root == null) return;
        }
        else
        {
            if (spawner == null) return;
            if (m.Template != EnemyTemplate.Spawner) return;

            // The forced seed and building flag only hold for this one call and are reset in
            // finally, even on failure.
            _forcedSeed = m.Seed;
            _buildingPuppet = true;
            try { root = spawner.InstantiateEnemy(m.EnemNum); }
            catch (System.Exception ex) { MelonLogger.Error($"Couldn't build host enemy {m.NetId}: {ex}"); return; }
            finally { _forcedSeed = null; _buildingPuppet = false; }
            if (root == null) return;
        }

        if (m.PrefabKind != 255 && spawner != null)
        {
            var got = EnemyCatalog.Identify(spawner, root);
            // A mismatch is only logged; the copy is used anyway.
            if (got is not { Kind: var k, Index: var i } || (byte)k != m.PrefabKind || i != m.PrefabIndex)
                MelonLogger.Warning($"Host enemy {m.NetId} is {(PrefabKind)m.PrefabKind}[{m.PrefabIndex}] but ours came out {got?.ToString() ?? "unknown"}");
        }

        // Scripts are disabled before the copy is activated, so none of them run a frame on their
        // own.
        Puppetize(root);

        var p = new Puppet
        {
            NetId = m.NetId,
            Root = root,
            Health = root.GetComponentInChildren<Il2CppActiveRagdoll.StickHealth>(true),
            Bodies = root.GetComponentsInChildren<Rigidbody>(true),
            LookHash = m.LookHash,
            LookCheckAt = UnityEngine.Time.unscaledTime + 0.5f,
        };
        p.Bones = new Transform[m.Bones.Length];
        int missing = 0;
        for (int i = 0; i < m.Bones.Length; i++)
        {
            // A bone missing on our copy stays null, and its slot is skipped when poses are
            // applied.
            p.Bones[i] = Paths.Resolve(root.transform, m.Bones[i]);
            if (p.Bones[i] == null) missing++;
        }
        p.HiddenByUs = new bool[p.Bones.Length];

        root.name = $"BMP host enemy {m.NetId}";
        Puppets[m.NetId] = p;
        PuppetByRoot[root.GetInstanceID()] = p;

        if (m.Template == EnemyTemplate.Prefab)
        {
            // Ours came in under an inactive holder; take it out now and drop the holder.
            var holder = root.transform.parent;
            // Reseeded before the copy comes out of its holder, so whatever starts up as it
            // activates rolls on the host's seed.
            UnityEngine.Random.InitState(m.Seed);
            root.transform.SetParent(null, true);
            if (holder != null) UnityEngine.Object.Destroy(holder.gameObject);
        }
        root.SetActive(true);

        MelonLogger.Msg($"Showing host enemy {m.NetId} ({m.Bones.Length} bodies{(missing > 0 ? $", {missing} not found on ours" : "")})");
    }

    /// <summary>
    /// Builds our copy of a prefab the host spawned, found by its name.
    /// </summary>
    static GameObject? BuildFromPrefab(EnemySpawnMsg m)
    {
        var go = ItemCatalog.Find(m.ScenePath);
        if (go == null) { MelonLogger.Warning($"The host spawned '{m.ScenePath}', which this game doesn't have"); return null; }
        // Nothing this copy is made of may start working until it's assembled on the host's
        // numbers, so it's made under an inactive holder.
        var holder = new GameObject("BMP spawn holder");
        holder.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(go, holder.transform);
        if (!copy.activeSelf) copy.SetActive(true);
        // So whatever wraps it rolls on the host's seed.
        Origins[copy.GetInstanceID()] = (m.Seed, -1);
        return copy;
    }

    /// <summary>A character wired up to play, with pieces disabled so nothing we didn't mean happens to it.</summary>
    static void Puppetize(GameObject root)
    {
        // Switch off whatever would drive, move or hurt things on its own.
        foreach (var c in root.GetComponentsInChildren<Component>(true))
        {
            if (c == null) continue;
            // Matched by type name, so only the listed kinds are switched off; components that
            // aren't Behaviours can't be disabled and are left alone.
            if (!PuppetDisables.Contains(c.GetIl2CppType().Name)) continue;
            var b = c.TryCast<UnityEngine.Behaviour>();
            if (b != null) b.enabled = false;
        }
        // No forces from us on bodies we aren't simulating.
        foreach (var rb in root.GetComponentsInChildren<UnityEngine.Rigidbody>(true))
        {
            // Kinematic bodies follow the poses written to them instead of being simulated here.
            rb.isKinematic = true;
            rb.interpolation = UnityEngine.RigidbodyInterpolation.None;
        }
        // Health bars and other world canvases.
        foreach (var canvas in root.GetComponentsInChildren<UnityEngine.Canvas>(true))
            canvas.gameObject.SetActive(false);
    }

    static void OnStates(EnemyStatesMsg m)
    {
        foreach (var s in m.Enemies)
        {
            // A state with a different bone count can't be mapped onto this copy, so it's dropped.
            if (!Puppets.TryGetValue(s.NetId, out var p) || s.Bones.Length != p.Bones.Length) continue;
            p.Buffer.Add(m.Time, s.Bones);
            // A state flag only marks the copy dead; the EnemyDied message brings the real cause
            // and runs the kill regeneration.
            if ((s.Flags & EnemyFlags.Dead) != 0 && !p.Dead && p.Health != null) p.Health.isDead = true;
        }
    }

    static void OnDied(EnemyDiedMsg m)
    {
        if (Puppets.TryGetValue(m.NetId, out var p) && !p.Dead) MarkDead(p, m.Cause);
    }

    static void MarkDead(Puppet p, byte cause)
    {
        p.Dead = true;
        // Setting the flag ahead of regen keeps any later path from treating it as alive.
        if (p.Health != null) p.Health.isDead = true;
        // Our spawner runs its own kill regeneration for this death.
        var spawner = FindSpawner();
        if (spawner == null) return;
        try { spawner.StickDeathRegen((Il2CppActiveRagdoll.StickHealth.DamageType)cause); }
        catch (System.Exception ex) { MelonLogger.Warning($"Kill regen failed: {ex.Message}"); }
    }

    static void OnDespawn(EnemyDespawnMsg m)
    {
        if (!Puppets.Remove(m.NetId, out var p)) return;
        PuppetByRoot.Remove(p.Root.GetInstanceID());
        // If someone else destroyed it already, let it be.
        if (PlayerRig.IsAlive(p.Root)) UnityEngine.Object.Destroy(p.Root);
    }

    static void OnWaveState(WaveStateMsg m)
    {
        var k = Il2Cpp.KillCounterScript.instanceOfThis;
        if (k != null)
        {
            k.killsCounted = m.Kills;
            k.ballisticKillsCounted = m.BallisticKills;
            k.headshotKillsCounted = m.HeadshotKills;
            k.meleeKillsCounted = m.MeleeKills;
            k.decapitationKillsCounted = m.DecapitationKills;
            k.dismemberKillsCounted = m.DismemberKills;
        }
        var s = FindSpawner();
        if (s != null) s.allBreachEnemiesKilled = m.AllBreachEnemiesKilled;
    }

    static void OnBulletFx(EnemyBulletMsg m)
    {
        if (!Puppets.TryGetValue(m.NetId, out var p)) return;
        var bone = Paths.Resolve(p.Root.transform, m.BridgePath);
        var bridge = bone?.GetComponent<Il2CppActiveRagdoll.ColliderBridge>();
        if (bone == null || bridge == null) return;

        // Back in this copy's own space.
        var pos = bone.TransformPoint(m.LocalPosition.ToU());
        var dir = bone.TransformDirection(m.LocalDirection.ToU());
        var normal = bone.TransformDirection(m.LocalNormal.ToU());

        // The host already did the damage and the kill count. This is for the bullet's visuals
        // and sound on our copy.
        _applyingHostFx = true;
        try
        {
            if (m.Event == BulletEvent.Hit)
                bridge.HitByBullet(m.Damage, m.Caliber, pos, dir, normal, m.Gore);
            else
                bridge.ExitedBullet(pos, normal, m.Caliber, dir, m.Gore);
        }
        finally
        {
            _applyingHostFx = false;
            // These were already applied; nothing of ours should go into this copy's own queue.
            p.Health?.damageInfoList?.Clear();
        }
    }

    static void OnShot(EnemyShotMsg m)
    {
        if (!Puppets.TryGetValue(m.NetId, out var p)) return;
        var gun = p.Root.GetComponentInChildren<Il2Cpp.StickGunManager>(true);
        if (gun == null || gun.bulletPrefab == null) return;

        var pos = m.Position.ToU();
        var rot = m.Rotation.ToU();
        try
        {
            if (gun.muzzleFlashParticles != null) gun.muzzleFlashParticles.Play();
            var sounds = gun.fireSounds;
            if (gun.fireSoundSource != null && sounds != null && sounds.Length > 0)
                gun.fireSoundSource.PlayOneShot(sounds[UnityEngine.Random.Range(0, sounds.Length)]);
        }
        catch (System.Exception ex) { MelonLogger.Warning($"Muzzle effects failed: {ex.Message}"); }

        // Only a visual copy of the bullet; hits on players arrive separately through PlayerHit.
        var b = UnityEngine.Object.Instantiate(gun.bulletPrefab, pos, rot);
        if (DevOptions.Probe)
            MelonLogger.Msg($"[probe] host enemy {m.NetId} fired; our copy fired '{b.name}' from {pos}");
    }

    static void OnPlayerHit(PlayerHitMsg m) => PlayerDamage.ApplyFromHost(m);

    // -- update --

    static float _nextProbeLog;

    static void ClientUpdate(float dt)
    {
        var now = UnityEngine.Time.unscaledTime;
        if (DevOptions.Probe && now >= _nextProbeLog && Puppets.Count > 0)
        {
            _nextProbeLog = now + 3f;
            foreach (var p in Puppets.Values)
            {
                var b0 = p.Bones.Length > 0 ? p.Bones[0] : null;
                MelonLogger.Msg($"[probe] puppet {p.NetId}: snapshots={p.Buffer.Count} last={p.Buffer.TimeSinceLastSnapshot:F2}s ago dead={p.Dead} body0={(b0 != null ? b0.position.ToString() : "-")}");
            }
        }

        foreach (var p in Puppets.Values)
        {
            if (!PlayerRig.IsAlive(p.Root)) continue; // despawn will come

            // Ours may not have been the same body the host had on its side.
            if (p.LookCheckAt > 0 && now >= p.LookCheckAt)
            {
                // Checked once, half a second after the spawn, then disabled by zero.
                p.LookCheckAt = 0;
                if (EnemyCatalog.LookHash(p.Root) != p.LookHash)
                {
                    MelonLogger.Warning($"Host enemy {p.NetId} came out looking different here (armor or hats won't match)");
                    if (DevOptions.Probe)
                        MelonLogger.Msg($"[probe] our copy of {p.NetId}: {EnemyCatalog.Extras(p.Root)}");
                }
                else if (DevOptions.Probe)
                    MelonLogger.Msg($"[probe] puppet {p.NetId} matches the host's enemy part for part");
            }

            // Something of ours may turn physics back on; keep the bodies kinematic.
            if (now >= p.NextFreeze)
            {
                p.NextFreeze = now + 0.5f;
                foreach (var rb in p.Bodies)
                    if (rb != null && !rb.isKinematic) rb.isKinematic = true;
            }

            if (!p.Buffer.TrySample(dt, out var pose)) continue;
            for (int i = 0; i < pose.Length && i < p.Bones.Length; i++)
            {
                var t = p.Bones[i];
                if (t == null) continue;
                var go = t.gameObject;
                // Decapitations and dismemberments happen on the host; everyone else sees them.
                if (!pose[i].Active)
                {
                    // Only bones we hid are remembered, so parts the game turned off on its own
                    // stay off.
                    if (go.activeSelf) { go.SetActive(false); p.HiddenByUs[i] = true; }
                    continue;
                }
                if (!go.activeSelf)
                {
                    // A bone hidden by something other than us is left hidden.
                    if (!p.HiddenByUs[i]) continue;
                    go.SetActive(true);
                    p.HiddenByUs[i] = false;
                }
                t.position = pose[i].Position.ToU();
                t.rotation = pose[i].Rotation.ToU();
            }

            ForwardQueuedDamage(p);
        }

        SendGrabHands(now);
    }

    /// <summary>
    /// Damage the game queued on a puppet goes to the host, except for the kinds skipped below.
    /// The queue is cleared either way.
    /// </summary>
    static void ForwardQueuedDamage(Puppet p)
    {
        var list = p.Health?.damageInfoList;
        if (list == null || list.Count == 0) return;
        for (int i = 0; i < list.Count; i++)
        {
            var d = list[i];
            switch (d.damageType)
            {
                // These kinds are not forwarded.
                case Il2CppActiveRagdoll.StickHealth.DamageType.Bullet:
                case Il2CppActiveRagdoll.StickHealth.DamageType.StickHead:
                case Il2CppActiveRagdoll.StickHealth.DamageType.KatanaBlade:
                case Il2CppActiveRagdoll.StickHealth.DamageType.ThrownKatana:
                    // Bullet and blade damage is sent as its own bullet or slice event, so
                    // forwarding it here would count it twice.
                    continue;
            }
            // Only when damage actually landed, on health or on consciousness.
            if (d.damageAmount <= 0f && d.consciousnessDamageAmount <= 0f) continue;
            var bridge = d.colBridge;
            var w = Session!.Begin(MsgType.EnemyDamage);
            new EnemyDamageMsg
            {
                NetId = p.NetId,
                BridgePath = bridge != null ? Paths.Of(bridge.transform, p.Root.transform) : "",
                DamageType = (byte)d.damageType,
                Amount = d.damageAmount,
                ConsciousnessAmount = d.consciousnessDamageAmount,
                Region = d.damageRegion ?? "",
                ThroatSlit = d.isThroatSlit,
            }.Write(w);
            Session.SendToHost(true);
        }
        // Cleared so the same entries aren't sent again next frame and the copy's own health never
        // acts on them.
        list.Clear();
    }

    /// <summary>
    /// A puppet doesn't emit hits of its own. When one of ours hits a puppet's limb, we keep the
    /// resulting blood/impact/decal on this copy and send the same event to the host instead.
    /// </summary>
    /// <returns>How many damage entries the game queued before, or -1 if the limb isn't ours-to-send.</returns>
    public static int BeforePuppetBullet(Il2CppActiveRagdoll.ColliderBridge bridge, BulletEvent ev, float damage, string caliber,
        UnityEngine.Vector3 pos, UnityEngine.Vector3 dir, UnityEngine.Vector3 normal, float gore)
    {
        // Skipped while replaying host effects, so those aren't sent back as new hits.
        if (!IsClient || _applyingHostFx) return -1;
        if (!PuppetByRoot.TryGetValue(bridge.transform.root.gameObject.GetInstanceID(), out var p)) return -1;
        var t = bridge.transform;
        var w = Session!.Begin(MsgType.EnemyBullet);
        new EnemyBulletMsg
        {
            NetId = p.NetId,
            BridgePath = Paths.Of(t, p.Root.transform),
            Event = ev,
            Damage = damage,
            Caliber = caliber ?? "",
            // Relative to the bone, so the host's copy gets hit where this one was.
            LocalPosition = t.InverseTransformPoint(pos).ToN(),
            LocalDirection = t.InverseTransformDirection(dir).ToN(),
            LocalNormal = t.InverseTransformDirection(normal).ToN(),
            Gore = gore,
            Force = BulletForce.Current,
        }.Write(w);
        Session.SendToHost(true);
        // The queue length before the game's hit is handled, so AfterPuppetBullet can trim what
        // the hit adds.
        return p.Health?.damageInfoList?.Count ?? 0;
    }

    /// <summary>Removes any damage queue entries added since BeforePuppetBullet.</summary>
    public static void AfterPuppetBullet(Il2CppActiveRagdoll.ColliderBridge bridge, int queuedBefore)
    {
        if (queuedBefore < 0) return;
        if (!PuppetByRoot.TryGetValue(bridge.transform.root.gameObject.GetInstanceID(), out var p)) return;
        var list = p.Health?.damageInfoList;
        if (list == null) return;
        while (list.Count > queuedBefore) list.RemoveAt(list.Count - 1);
    }

    /// <summary>
    /// Passes a push on one of a puppet's limbs to the host, at half strength.
    /// </summary>
    public static void AfterPuppetCollision(Il2CppActiveRagdoll.ColliderBridge bridge, UnityEngine.Collision collision)
    {
        if (!IsClient || collision is null) return;
        if (!PuppetByRoot.TryGetValue(bridge.transform.root.gameObject.GetInstanceID(), out var p)) return;

        // Small pushes are dropped, and each puppet sends at most about 20 a second.
        var impulse = collision.impulse.ToN();
        if (impulse.Length() < 1f || UnityEngine.Time.unscaledTime < p.NextImpulse) return;
        p.NextImpulse = UnityEngine.Time.unscaledTime + 0.05f;

        var rb = collision.rigidbody;
        // Puppets touching puppets are left out; the host's own enemies already collide with each
        // other there.
        if (rb != null && PuppetByRoot.ContainsKey(rb.transform.root.gameObject.GetInstanceID())) return;

        // Unity's collision impulse can point either way; make it point into the bone.
        var bone = bridge.transform;
        var point = collision.contactCount > 0 ? collision.GetContact(0).point : bone.position;
        // Flipped when it points away from the bone's center, as seen from the contact point.
        if (System.Numerics.Vector3.Dot(impulse, bone.position.ToN() - point.ToN()) < 0) impulse = -impulse;

        var w = Session!.Begin(MsgType.EnemyImpulse);
        new EnemyImpulseMsg
        {
            NetId = p.NetId,
            BonePath = Paths.Of(bone, p.Root.transform),
            LocalPoint = bone.InverseTransformPoint(point).ToN(),
            Impulse = impulse * 0.5f,
        }.Write(w);
        Session.SendToHost(false);
    }

    /// <summary>
    /// StickHealth's own reaction stays off on puppets, which follow the host's poses instead.
    /// </summary>
    public static bool AllowStickReaction(Il2CppActiveRagdoll.StickHealth stick)
        => !IsClient || !PuppetByRoot.ContainsKey(stick.transform.root.gameObject.GetInstanceID());

    public static void OnMessage(ulong from, MsgType type, ref PacketReader r)
    {
        try
        {
            switch (type)
            {
                case MsgType.EnemySpawn: if (IsClient) OnSpawn(EnemySpawnMsg.Read(ref r)); break;
                case MsgType.EnemyDespawn: if (IsClient) OnDespawn(EnemyDespawnMsg.Read(ref r)); break;
                case MsgType.EnemyStates: if (IsClient) OnStates(EnemyStatesMsg.Read(ref r)); break;
                case MsgType.EnemyDied: if (IsClient) OnDied(EnemyDiedMsg.Read(ref r)); break;
                case MsgType.WaveState: if (IsClient) OnWaveState(WaveStateMsg.Read(ref r)); break;
                case MsgType.EnemyBulletFx: if (IsClient) OnBulletFx(EnemyBulletMsg.Read(ref r)); break;
                case MsgType.EnemyShot: if (IsClient) OnShot(EnemyShotMsg.Read(ref r)); break;
                case MsgType.PlayerHit: if (IsClient) OnPlayerHit(PlayerHitMsg.Read(ref r)); break;
                case MsgType.EnemyDamage: if (IsHost) OnClientDamage(EnemyDamageMsg.Read(ref r)); break;
                case MsgType.EnemyBullet: if (IsHost) OnClientBullet(from, EnemyBulletMsg.Read(ref r)); break;
                case MsgType.EnemyImpulse: if (IsHost) OnClientImpulse(EnemyImpulseMsg.Read(ref r)); break;
                case MsgType.EnemyResync: if (IsHost) SendAllTo(from); break;
                case MsgType.EnemySpawnRequest: if (IsHost) OnSpawnRequest(EnemySpawnRequestMsg.Read(ref r)); break;
                case MsgType.EnemySlice: OnRemoteSlice(from, EnemySliceMsg.Read(ref r)); break;
                case MsgType.EnemyGrab: if (IsHost) OnRemoteGrab(from, EnemyGrabMsg.Read(ref r)); break;
                case MsgType.GrabHands: if (IsHost) OnGrabHands(from, GrabHandsMsg.Read(ref r)); break;
            }
        }
        catch (ProtocolException) { throw; } // a malformed packet is a lost connection
        catch (System.Exception ex) { MelonLogger.Error($"Enemy sync: handling {type} failed: {ex}"); }
    }

    /// <summary>Every frame, after game time moved. Interpolation is in game seconds.</summary>
    public static void Update(float dt)
    {
        if (Session == null) return;
        try { if (IsHost) HostUpdate(); else if (IsClient) ClientUpdate(dt); }
        catch (System.Exception ex) { MelonLogger.Error($"Enemy sync update failed: {ex}"); }
    }

    public static void OnSceneLoaded()
    {
        ReleaseAllGrabs();
        HostEnemies.Clear();
        HostByRoot.Clear();
        Puppets.Clear();
        PuppetByRoot.Clear();
        _lastWave = default;
        _spawner = null;
        // After a load the friend's puppets are gone, so it asks the host to send every enemy
        // again.
        if (IsClient) { Session!.Begin(MsgType.EnemyResync); Session.SendToHost(true); }
    }

    public static void OnSessionEnded()
    {
        ReleaseAllGrabs();
        foreach (var p in Puppets.Values) if (PlayerRig.IsAlive(p.Root)) UnityEngine.Object.Destroy(p.Root);
        Puppets.Clear();
        PuppetByRoot.Clear();
        HostEnemies.Clear(); HostByRoot.Clear();
    }
}
