using System.Numerics;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;
using static BrutalistickMP.PlayerRig;

namespace BrutalistickMP;

/// <summary>
/// Everyone else's player, part by part. Each body is three ordinary Rigidbody targets with the game's own
/// PlayerDamageBridge on them - so a hit on anyone's chest, head or pelvis comes back to us the same way a
/// hit on the host's does, and to that body's owner: gun rounds, melee and (unfortunately) zombie bites.
/// The host's enemies also get handed each body to go after, switching when one walks up to them - without
/// that every enemy stands next to the host and ignores everyone else.
/// </summary>
internal static class PlayerProxies
{
    /// <summary>
    /// Enemy targets are re-chosen four times a second rather than every frame.
    /// </summary>
    private const float RetargetInterval = 0.25f;
    /// <summary>
    /// Hysteresis keeps an enemy between two bodies at nearly equal range from flipping between
    /// them on each pass.
    /// </summary>
    private const float SwitchMargin = 1.5f;    // metres closer before an enemy stops going for who it has

    // a single melee blow is capped so it cannot take the whole health at once
    private const float MaxMeleeDamage = 60f;

    private sealed class Proxy
    {
        public ulong Owner;
        public GameObject Root;
        public GameObject Head, Chest, Pelvis;
        public int SceneHash;
        public readonly Core.SnapshotBuffer Buffer = new();
    }
    private sealed class Targeting
    {
        public MovementBasic Move;
        public EnemyFOV Fov;
        public EnemyMeleeManager Melee;
        public StickGunManager Gun;
        public ulong Target;    // 0 = the host
    }

    /// <summary>
    /// Keyed by the owner's id; an entry only ever exists on the host.
    /// </summary>
    private static readonly Dictionary<ulong, Proxy> Proxies = new();
    private static readonly Dictionary<int, ulong> PartOwner = new();    // instance id -> owner
    private static readonly Dictionary<int, Targeting> Targets = new();  // the host's enemies, by object
    private static float _nextRetarget;
    private static GameObject _hostPelvis, _hostChest;
    private static Transform _hostHead;

    private static Core.Session Session => MultiplayerMod.Session;

    /// <summary>
    /// Only the host builds bodies. A pose from someone not yet in the peer list is dropped, not
    /// turned into a nameless body.
    /// </summary>
    public static void Push(Core.PoseMsg msg)
    {
        if (Session == null || Session.Role != Core.Role.Host) return;
        if (!Proxies.TryGetValue(msg.Owner, out var proxy))
        {
            if (!Session.Peers.TryGetValue(msg.Owner, out var peer)) return;
            proxy = Create(msg.Owner, peer.Name);
            Proxies[msg.Owner] = proxy;
        }
        proxy.SceneHash = msg.SceneHash;
        proxy.Buffer.Add(msg.Time, msg.Pose);
    }

    public static void Remove(ulong owner)
    {
        if (!Proxies.Remove(owner, out var proxy)) return;
        foreach (var part in new[] { proxy.Head, proxy.Chest, proxy.Pelvis })
            PartOwner.Remove(part.GetInstanceID());
        if (IsAlive(proxy.Root)) Object.Destroy(proxy.Root);
    }

    public static void Clear()
    {
        // Copies the keys first, since Remove changes the dictionary being walked.
        foreach (var owner in new List<ulong>(Proxies.Keys)) Remove(owner);
        Targets.Clear();
    }

    public static void OnSceneLoaded()
    {
        // The cached enemies and host parts belong to the unloaded scene; they are learned again
        // on the next retarget.
        Targets.Clear();    // those enemies are gone
        _hostPelvis = _hostChest = null;
        _hostHead = null;

        // point every body's bridges at the current scene's health manager
        var host = HostHealth();
        // Bodies survive the load, but the health manager their bridges pointed at did not.
        foreach (var proxy in Proxies.Values)
            foreach (var bridge in proxy.Root.GetComponentsInChildren<PlayerDamageBridge>(true))
                bridge.healthManager = host;
    }

    public static bool IsProxyPart(GameObject go, out ulong owner)
        => PartOwner.TryGetValue(go.GetInstanceID(), out owner);

    public static void Update(float dt, int sceneHash)
    {
        // A session that stops being the host drops every body once and then does nothing more.
        if (Session == null || Session.Role != Core.Role.Host)
        {
            if (Proxies.Count > 0) Clear();
            return;
        }
        try
        {
            foreach (var proxy in Proxies.Values)
            {
                // A body is shown only while its owner is in the same scene and has sent a pose in
                // the last 3 seconds, so a stalled peer stops being chased.
                bool wanted = proxy.SceneHash == sceneHash && proxy.Buffer.TimeSinceLastSnapshot < 3f;
                if (proxy.Root.activeSelf != wanted) proxy.Root.SetActive(wanted);
                // A hidden body keeps its last placement; no sample means it stays where it was.
                if (!wanted || !proxy.Buffer.TrySample(dt, out var p)) continue;
                Place(proxy.Head.transform, p.HeadPos, p.HeadRot);
                Place(proxy.Chest.transform, p.ChestPos, p.ChestRot);
                Place(proxy.Pelvis.transform, p.PelvisPos, p.PelvisRot);
            }

            // Unscaled time, so retargeting keeps its pace when the game slows time.
            if (Time.unscaledTime >= _nextRetarget)
            {
                _nextRetarget = Time.unscaledTime + RetargetInterval;
                Retarget();
            }
        }
        catch (Exception ex) { MelonLogger.Error($"Player proxies: {ex}"); }
    }

    private static void Place(Transform t, Vector3 pos, Quaternion rot)
    {
        t.position = pos.ToU();
        t.rotation = rot.ToU();
    }

    // ----- the host's enemies go after the nearest body, not just the host

    private static void Retarget()
    {
        // Distance to the host is measured from the pelvis, matching the pelvis used for each body
        // below.
        var host = PlayerStaticReferences.playerHexaPelvisStatic;
        foreach (var enemy in EnemySync.HostEnemyHealth())
        {
            if (enemy.isDead) continue;
            var root = enemy.transform.root.gameObject;
            int key = root.GetInstanceID();
            if (!Targets.TryGetValue(key, out var t))
            {
                t = new Targeting
                {
                    Move = root.GetComponentInChildren<MovementBasic>(true),
                    Fov = root.GetComponentInChildren<EnemyFOV>(true),
                    Melee = root.GetComponentInChildren<EnemyMeleeManager>(true),
                    Gun = root.GetComponentInChildren<StickGunManager>(true),
                };
                Targets[key] = t;
            }
            // Runs before Apply so the host's own parts are captured before this enemy's fields
            // are overwritten.
            LearnHostParts(t);

            // Falls back to the root position when the enemy has no pelvis rigidbody.
            var at = (enemy.pelvisRb != null ? enemy.pelvisRb.position : root.transform.position).ToN();
            // With no live host pelvis the host is treated as infinitely far, so any visible body
            // wins.
            float hostDist = IsAlive(host) ? Vector3.Distance(at, host.transform.position.ToN()) : float.MaxValue;
            ulong best = 0;
            float bestDist = hostDist;
            // Starts at the host's distance when the host is the target; a current target body
            // counts as infinitely far until it is found visible below.
            float currentDist = t.Target != 0 && Proxies.ContainsKey(t.Target) ? float.MaxValue : hostDist;
            foreach (var proxy in Proxies.Values)
            {
                // Hidden bodies are never chosen, and a current target that became hidden loses
                // to any visible body or a living host.
                if (!proxy.Root.activeSelf) continue;
                float dist = Vector3.Distance(at, proxy.Pelvis.transform.position.ToN());
                if (proxy.Owner == t.Target) currentDist = dist;
                if (dist < bestDist) { bestDist = dist; best = proxy.Owner; }
            }
            // An enemy whose target left the session falls back to the host.
            if (t.Target != 0 && !Proxies.ContainsKey(t.Target)) t.Target = 0;

            // Example: going after a body 6 m away, another at 4.4 m switches it, one at 4.6 m
            // does not.
            if (best != t.Target && bestDist < currentDist - SwitchMargin)
            {
                t.Target = best;
                if (DevOptions.Probe)
                    MelonLogger.Msg($"[probe] '{root.name}' now goes after " +
                        (best == 0 ? "the host" : Session.Peers.TryGetValue(best, out var p2) ? p2.Name : best.ToString()) +
                        $" ({bestDist:F1} m away)");
            }
            // Applied every pass, even without a switch, to undo any reassignment the enemy's own
            // code made.
            Apply(t);
        }
    }

    // learn the host's own part objects from the host's enemies (before we started overwriting them)
    private static void LearnHostParts(Targeting t)
    {
        var pelvis = t.Move?.playerPelvisObject;
        if (pelvis is not null && !PartOwner.ContainsKey(pelvis.GetInstanceID())) _hostPelvis = pelvis;
        var chest = t.Fov?.playerObject;
        if (chest is not null && !PartOwner.ContainsKey(chest.GetInstanceID())) _hostChest = chest;
        var head = t.Melee?.playerBodyPart;
        if (head is not null && !PartOwner.ContainsKey(head.gameObject.GetInstanceID())) _hostHead = head;
    }

    /// <summary>
    /// With no learned host parts the host branch leaves nulls, and nothing gets written for that
    /// part.
    /// </summary>
    private static void Apply(Targeting t)
    {
        GameObject pelvis, chest; Transform head;
        if (t.Target != 0 && Proxies.TryGetValue(t.Target, out var proxy))
        {
            pelvis = proxy.Pelvis; chest = proxy.Chest; head = proxy.Head.transform;
        }
        else
        {
            pelvis = _hostPelvis; chest = _hostChest; head = _hostHead;
        }

        // Fields the enemy left null are never filled in, so a component that did not use that
        // target is left without one.
        if (t.Move != null && pelvis != null && t.Move.playerPelvisObject != null && t.Move.playerPelvisObject != pelvis)
            t.Move.playerPelvisObject = pelvis;
        if (t.Fov != null && chest != null && t.Fov.playerObject != null && t.Fov.playerObject != chest)
            t.Fov.playerObject = chest;
        if (t.Melee != null && head != null && t.Melee.playerBodyPart != null && t.Melee.playerBodyPart != head)
            t.Melee.playerBodyPart = head;
        if (t.Gun != null && chest != null)
        {
            // The head target is only changed together with a chest, and only if it was already
            // set.
            if (t.Gun.gunTarget != null && t.Gun.gunTarget != chest) t.Gun.gunTarget = chest;
            if (t.Gun.headTarget != null && head != null && t.Gun.headTarget != head.gameObject)
                t.Gun.headTarget = head.gameObject;
        }
    }

    // ----- body part hits

    /// <summary>
    /// The bridge reports bullet hits for our proxy parts too. Those are stopped here; the host's
    /// real parts pass through untouched.
    /// </summary>
    public static bool OnBridgeBullet(PlayerDamageBridge bridge)
        => !PartOwner.ContainsKey(bridge.gameObject.GetInstanceID());

    /// <summary>
    /// Returns true to let the game handle hits on the host's real parts; false swallows the local
    /// effect once it is rerouted.
    /// </summary>
    public static bool OnBridgeZombieHit(PlayerDamageBridge bridge, UnityEngine.Vector3 point, float damage,
                                          Transform zombiePelvis, float force)
    {
        if (!PartOwner.TryGetValue(bridge.gameObject.GetInstanceID(), out var owner)) return true;
        // Push direction runs from the zombie's pelvis to the hit point; without a pelvis the
        // force is zero.
        var dir = zombiePelvis != null ? Vector3.Normalize(point.ToN() - zombiePelvis.position.ToN()) : Vector3.Zero;
        Send(owner, new Core.PlayerHitMsg
        {
            Kind = Core.PlayerHitKind.ZombieHit,
            Damage = damage, Point = point.ToN(), Force = dir * force
        });
        return false;
    }

    public static bool OnBridgeBite(PlayerDamageBridge bridge, float damage)
    {
        // A bite carries no location, so the part's position is sent.
        if (!PartOwner.TryGetValue(bridge.gameObject.GetInstanceID(), out var owner)) return true;
        Send(owner, new Core.PlayerHitMsg
        {
            Kind = Core.PlayerHitKind.ZombieBite,
            Damage = damage, Point = bridge.transform.position.ToN()
        });
        return false;
    }

    /// <summary>
    /// A melee collision on a proxy part: works out the damage from the relative velocity (x 5, times the
    /// part's multiplier, capped) and sends it to that body's owner.
    /// </summary>
    public static bool OnMeleeHit(PlayerDamageBridge bridge, Collision collision)
    {
        // Null input lets the game's own handling run.
        if (bridge == null || collision == null) return true;
        if (!PartOwner.TryGetValue(bridge.gameObject.GetInstanceID(), out var owner)) return true;

        var relative = collision.relativeVelocity.ToN();
        // Example: 4 m/s on the head (multiplier 2) gives 4 x 5 x 2 = 40; at 8 m/s it would be 80,
        // clamped to 60.
        float damage = Math.Clamp(relative.Length() * 5f * bridge.dmgMultiplier, 0f, MaxMeleeDamage);
        // A collision with no contacts uses the part's own position.
        var point = collision.contactCount > 0 ? collision.GetContact(0).point : bridge.transform.position;
        Send(owner, new Core.PlayerHitMsg
        {
            Kind = Core.PlayerHitKind.Melee,
            Damage = damage, Point = point.ToN(), Force = relative
        });
        return false;
    }

    private static void Send(ulong owner, Core.PlayerHitMsg hit)
    {
        var w = Session.Begin(Core.MsgType.PlayerHit);
        hit.Write(w);
        // Sent reliably and only to the body's owner.
        Session.SendToClients(true, owner);
    }

    // ----- one body per connected player

    private static Proxy Create(ulong owner, string name)
    {
        var root = new GameObject("BMP body of " + name);
        // Bodies outlive scene loads; OnSceneLoaded repoints their bridges.
        Object.DontDestroyOnLoad(root);
        int playerLayer = LayerMask.NameToLayer("Player");
        int bodyLayer = LayerMask.NameToLayer("PlayerBody");
        // May be null before any health manager exists; OnSceneLoaded sets it later.
        var health = HostHealth();

        var proxy = new Proxy
        {
            Owner = owner,
            Root = root,
            // pelvis and upper chest capsules, a sphere head.
            Pelvis = Part(root, "PlayerHexaPelvis", playerLayer, health, 0.6f,
                capsuleRadius: 0.16f, capsuleHeight: 0.45f),
            Chest = Part(root, "PlayerUpperChest", bodyLayer, health, 1.0f,
                capsuleRadius: 0.18f, capsuleHeight: 0.40f),
            Head = Part(root, "Head", bodyLayer, health, 2.0f, sphereRadius: 0.12f),
        };
        // Registered only after all three parts exist.
        foreach (var part in new[] { proxy.Head, proxy.Chest, proxy.Pelvis })
            PartOwner[part.GetInstanceID()] = owner;
        MelonLogger.Msg("Enemies can now target " + name);
        return proxy;
    }

    private static GameObject Part(GameObject root, string name, int layer, PlayerHealthManager health,
                                    float multiplier, float capsuleRadius = 0f, float capsuleHeight = 0f,
                                    float sphereRadius = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        // NameToLayer gives -1 when the layer does not exist; the part then keeps the default
        // layer.
        if (layer >= 0) go.layer = layer;
        // A positive sphere radius takes precedence over the capsule settings.
        if (sphereRadius > 0f)
        {
            go.AddComponent<SphereCollider>().radius = sphereRadius;
        }
        else
        {
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = capsuleRadius;
            cap.height = capsuleHeight;
            cap.direction = 1;  // Y axis
        }
        // kinematic: bullets need a rigidbody to hit, but we want no physics pushing us around
        var rb = go.AddComponent<Rigidbody>();
        // Position is set by hand every frame from the pose, so physics must not move it.
        rb.isKinematic = true;
        rb.useGravity = false;

        var bridge = go.AddComponent<PlayerDamageBridge>();
        bridge.healthManager = health;
        bridge.dmgMultiplier = multiplier;
        return go;
    }

    private static PlayerHealthManager HostHealth()
    {
        // Takes the first found, inactive ones included; null when there is none.
        var all = Object.FindObjectsOfType<PlayerHealthManager>(true);
        return all.Length > 0 ? all[0] : null;
    }
}
