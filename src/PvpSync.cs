using System;
using System.Collections.Generic;
using BrutalistickMP.Core;
using Il2Cpp;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrutalistickMP
{
    [RegisterTypeInIl2Cpp]
    public sealed class AvatarHitbox : MonoBehaviour
    {
        // Il2CppInterop requires this exact constructor for any MonoBehaviour
        // we define on the game side, so it can wrap the native object it
        // gets handed.
        public AvatarHitbox(IntPtr ptr) : base(ptr) { }

        // The engine finds these callbacks by name.
        private void OnTriggerEnter(Collider other)
        {
            try { PvpSync.OnTouch(gameObject, other); }
            catch (Exception e) { MelonLogger.Error("Player hit check failed: " + e); }
        }

        private void OnTriggerExit(Collider other)
        {
            try { PvpSync.OnLeave(gameObject, other); }
            catch (Exception e) { MelonLogger.Error("Player hit check failed: " + e); }
        }
    }

    /// <summary>
    /// Player-versus-player hits: hitboxes on avatars, gunshots and melee
    /// contact from the local player, and routing the hits through the host.
    /// </summary>
    internal static class PvpSync
    {
        /// <summary>
        /// Layer 2 is Unity's built-in Ignore Raycast layer. The casts here pass it explicitly in
        /// their masks.
        /// </summary>
        public const int HitboxLayer = 2;

        /// <summary>
        /// Owner id for hitboxes that stand for the local player: hits on them
        /// are applied here without going over the network.
        /// </summary>
        public const ulong EchoOwner = ulong.MaxValue;

        /// <summary>The slowest a held object can be moving and still count as a swing.</summary>
        private const float MeleeMinSpeed = 2f;
        /// <summary>An empty hand needs a harder swing.</summary>
        private const float PunchMinSpeed = 4f;

        /// <summary>Contact waits this long after a hit, so a hammer stuck in a body isn't a drill.</summary>
        private const float MeleeCooldown = 0.35f;

        /// <summary>Caps the damage of a single swing.</summary>
        private const float MaxMeleeDamage = 60f;

        /// <summary>For guns whose bullet prefab doesn't carry its damage.</summary>
        private const float DefaultBulletDamage = 30f;

        /// <summary>Two swings inside this window are one embedded hammer being dragged, not two hits.</summary>
        private const float ReentryTime = 0.3f;

        private sealed class Hitbox
        {
            public ulong Owner;
            public float Multiplier;
        }

        private static readonly Dictionary<int, Hitbox> Hitboxes = new Dictionary<int, Hitbox>();
        private static readonly Dictionary<ulong, float> NextMelee = new Dictionary<ulong, float>();
        /// <summary>
        /// How many times each of our rigidbodies is inside each player's
        /// hitboxes, together with when that count last fell to zero.
        /// </summary>
        private static readonly Dictionary<(int Body, ulong Owner), (int Inside, float EmptiedAt)> Contacts
            = new Dictionary<(int Body, ulong Owner), (int Inside, float EmptiedAt)>();

        private static Session Session => MultiplayerMod.Session;

        /// <summary>How much of a hit's damage lands, by the body part struck.</summary>
        private static float MultiplierFor(string part)
        {
            // Matched against the GameObject's name, so these depend on the body template's part
            // names. Anything unmatched takes 0.2.
            if (part == "Head" || part.StartsWith("Eyeball") || part == "Jaw")
                return 2.0f;
            if (part == "PlayerUpperChest" || part.StartsWith("Collarbone"))
                return 1.0f;
            if (part == "MiddleChest")
                return 0.8f;
            if (part == "PlayerPelvis")
                return 0.6f;
            if (part.StartsWith("Hip_"))
                return 0.4f;
            if (part.StartsWith("Foot_"))
                return 0.25f;
            if (part.StartsWith("Shoulder_") || part.StartsWith("Elbow_") || part.StartsWith("Knee_"))
                return 0.3f;
            return 0.2f;
        }

        /// <summary>
        /// Turns one of an avatar's bodies into a target: a trigger collider
        /// on the hitbox layer, on a kinematic body so it gets contact
        /// callbacks.
        /// </summary>
        public static void AddHitbox(GameObject part, Mesh mesh, ulong owner)
        {
            // Owner 0 is RemoteAvatar's default, and bodies with that owner get no hitboxes.
            if (owner == 0) return;

            part.layer = HitboxLayer;

            var col = part.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = mesh.bounds.center;
            col.size = mesh.bounds.size;
            var rb = part.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            part.AddComponent<AvatarHitbox>();
            // Both the collider and its object get the entry: raycasts report
            // the collider, trigger callbacks the object.
            Hitboxes[col.GetInstanceID()] = new Hitbox { Owner = owner, Multiplier = MultiplierFor(part.name) };
            // Both keys point at one Hitbox instance, so ForgetHitboxes matches and removes both
            // by owner.
            Hitboxes[part.GetInstanceID()] = Hitboxes[col.GetInstanceID()];
        }

        public static void ForgetHitboxes(ulong owner)
        {
            // Ids are collected first because removing from a Dictionary while enumerating it
            // throws.
            var gone = new List<int>();
            foreach (var (id, hitbox) in Hitboxes)
                if (hitbox.Owner == owner) gone.Add(id);
            foreach (var id in gone) Hitboxes.Remove(id);
        }

        /// <summary>A shot from a gun the local player fired.</summary>
        public static void OnLocalShot(HVRGunBase gun, Vector3 direction)
        {
            // With no hitboxes anywhere there is nothing to cast against.
            if (Session == null || Hitboxes.Count == 0) return;

            var origin = gun.BulletOrigin != null ? gun.BulletOrigin : gun.transform;
            float damage = DefaultBulletDamage;
            var bullet = gun.BulletPrefab != null ? gun.BulletPrefab.GetComponent<BulletManager>() : null;
            // A prefab with zero or negative damage falls back to DefaultBulletDamage.
            if (bullet != null && bullet.bulletDamage > 0) damage = bullet.bulletDamage;

            Shoot(origin.position, direction, damage);
        }

        /// <summary>
        /// Casts a shot against the hitboxes and, if it reaches one with
        /// nothing solid in between, sends the hit.
        /// </summary>
        public static bool Shoot(Vector3 origin, Vector3 direction, float damage)
        {
            if (Session == null) return false;
            var d = direction.ToN();
            // A zero direction can't be normalised, so such a shot is dropped.
            if (d.LengthSquared() < 1e-6f) return false;
            var dir = System.Numerics.Vector3.Normalize(d).ToU();

            // Only the hitboxes count for what the shot hit.
            if (!Physics.Raycast(origin, dir, out var hit, 300f,
                1 << HitboxLayer, QueryTriggerInteraction.Collide))
                return false;
            // The first ray can reach layer 2 objects that aren't in the table; those end the shot
            // with no hit.
            if (!Hitboxes.TryGetValue(hit.collider.GetInstanceID(), out var target))
                return false;

            // And whether anything solid stopped it on the way there.
            const int solidOnly = ~(1 << HitboxLayer);
            // The second cast ignores triggers and the hitbox layer and stops at the hitbox's
            // distance. Anything within 5 cm in front of the hitbox does not count as blocking the
            // shot.
            if (Physics.Raycast(origin, dir, out var wall, hit.distance,
                solidOnly, QueryTriggerInteraction.Ignore)
                && wall.distance < hit.distance - 0.05f)
            {
                if (DevOptions.Probe)
                    MelonLogger.Msg($"[probe] shot at {target.Owner} blocked by '{wall.collider.name}'");
                return false;
            }

            Send(new PvpHitMsg
            {
                Attacker = Session.LocalId,
                Target = target.Owner,
                Kind = PvpHitKind.Bullet,
                Damage = damage * target.Multiplier,
                Point = hit.point.ToN(),
                Normal = hit.normal.ToN()
            });

            if (DevOptions.Probe)
                MelonLogger.Msg($"[probe] shot {target.Owner} in '{hit.collider.name}' for " +
                    $"{damage * target.Multiplier:F0}");
            return true;
        }

        /// <summary>The upper chest of any avatar, wherever it is now.</summary>
        public static Vector3? AnyChest()
        {
            // Scans every AvatarHitbox in the scene and returns the first match, in no set order.
            foreach (var b in Object.FindObjectsOfType<AvatarHitbox>())
                if (b.name == "PlayerUpperChest")
                    return b.transform.position;
            return null;
        }

        /// <summary>
        /// A hit on one of an avatar's hitboxes from something that belongs
        /// to us.
        /// </summary>
        public static void OnTouch(GameObject part, Collider other)
        {
            if (Session == null || other == null) return;
            if (!Hitboxes.TryGetValue(part.GetInstanceID(), out var target)) return;

            var rb = other.attachedRigidbody;
            // Kinematic bodies are skipped. The hitboxes are themselves kinematic, so avatars
            // overlapping each other never count as hits.
            if (rb == null || rb.isKinematic || !IsOurs(rb)) return;

            // Keyed by body and player, so one hammer inside two avatars is counted separately for
            // each.
            var overlap = (rb.GetInstanceID(), target.Owner);
            Contacts.TryGetValue(overlap, out var state);
            // A touch is a fresh entry only if no other collider of this body is inside this
            // player's hitboxes and the last one left more than ReentryTime ago. A first contact
            // reads the default (0, 0), so it passes once the game has run past 0.3 s.
            bool enter = state.Inside == 0 && Time.unscaledTime - state.EmptiedAt > ReentryTime;
            // The count goes up before any of the checks below return, so each exit has an entry
            // to cancel out even when the touch dealt nothing.
            Contacts[overlap] = (state.Inside + 1, state.EmptiedAt);

            // A touch counts only on a fresh entry, and only while the body
            // is moving into the avatar.
            if (!enter) return;
            var contact = part.transform.position.ToN() - rb.position.ToN();
            // The vector runs from the body to the hitbox's centre. A zero or negative dot product
            // means the body is moving sideways or away, so a dragged or withdrawn weapon deals
            // nothing.
            if (System.Numerics.Vector3.Dot(rb.linearVelocity.ToN(), contact) <= 0) return;

            float speed = rb.linearVelocity.ToN().Length();

            // An empty hand needs a harder swing than anything held.
            var rig = PlayerRig.Player;
            bool fromHand = rig != null
                && (rb == rig.LeftHandRigidBody || rb == rig.RightHandRigidBody)
                && !HoldingSomething(rb == rig.LeftHandRigidBody);
            // A hand that is holding something falls through to the 2 m/s threshold like any held
            // object.
            if (speed < (fromHand ? PunchMinSpeed : MeleeMinSpeed)) return;

            // The cooldown is kept per target player, not per body, so both hands and anything
            // held share one 0.35 s window.
            if (NextMelee.TryGetValue(target.Owner, out float next) && Time.unscaledTime < next) return;
            NextMelee[target.Owner] = Time.unscaledTime + MeleeCooldown;

            // Scales with the swing's speed and where it lands, capped.
            float dealt = Math.Min(speed * 5f * target.Multiplier, MaxMeleeDamage);
            var point = other.ClosestPoint(part.transform.position);

            Send(new PvpHitMsg
            {
                Attacker = Session.LocalId,
                Target = target.Owner,
                Kind = PvpHitKind.Melee,
                Damage = dealt,
                Point = point.ToN(),
                Normal = -rb.linearVelocity.ToN() / Math.Max(speed, 0.01f)
            });

            if (DevOptions.Probe)
                MelonLogger.Msg($"[probe] hit {target.Owner}'s '{part.name}' with '{rb.name}' at " +
                    $"{speed:F1} m/s for {dealt:F0}");
        }

        /// <summary>Is this one of our hands holding something?</summary>
        private static bool HoldingSomething(bool left)
        {
            // Scans every grabber in the scene. OnTouch only calls it for a body that is one of
            // the rig's hands.
            foreach (var g in Object.FindObjectsOfType<HVRHandGrabber>())
                if (g.IsLeftHand == left && g.isActiveAndEnabled && g.GrabbedTarget != null)
                    return true;
            return false;
        }

        /// <summary>One of those contacts ending: once none are left, the time is noted.</summary>
        public static void OnLeave(GameObject part, Collider other)
        {
            if (other == null) return;
            if (!Hitboxes.TryGetValue(part.GetInstanceID(), out var target)) return;
            var rb = other.attachedRigidbody;
            if (rb == null) return;
            var overlap = (rb.GetInstanceID(), target.Owner);
            if (!Contacts.TryGetValue(overlap, out var state)) return;

            int count = state.Inside - 1;
            // Clamped at zero, so an exit with no counted entry can't drive the count negative;
            // only reaching zero stamps the time.
            Contacts[overlap] = count <= 0 ? (0, Time.unscaledTime) : (count, state.EmptiedAt);
        }

        /// <summary>
        /// Is this body ours to hit someone with? One of our own two hands, or
        /// something we're holding that nobody else owns.
        /// </summary>
        private static bool IsOurs(Rigidbody rb)
        {
            var rig = PlayerRig.Player;
            if (rig != null && (rb == rig.LeftHandRigidBody || rb == rig.RightHandRigidBody))
                return true;
            var grabbable = rb.GetComponentInParent<HVRGrabbable>();
            // A held body counts only while a hand grabs it and it isn't someone else's item.
            return grabbable != null && grabbable.IsHandGrabbed && !ItemSync.IsSomeoneElses(grabbable.gameObject);
        }

        /// <summary>Gets it to the one being hit, own or not.</summary>
        private static void Send(PvpHitMsg hit)
        {
            // A hitbox that stands for us: nothing to cross the wire for.
            if (hit.Target == EchoOwner)
            {
                Apply(hit);
                return;
            }
            // Without a connection the hit is dropped.
            if (!Session.IsConnected) return;
            if (Session.Role == Role.Host)
            {
                // The host decides it directly.
                Route(hit);
                return;
            }
            var w = Session.Begin(MsgType.PvpHit);
            hit.Write(w);
            Session.SendToHost(true);
        }

        /// <summary>A hit arriving over the network: ours alone, or on to whoever it is.</summary>
        public static void OnMessage(ulong from, ref PacketReader r)
        {
            var hit = PvpHitMsg.Read(ref r);
            // Checked on both sides, so a client also vets what the host forwards.
            if (!Plausible(hit)) return;
            if (Session.Role == Role.Host)
            {
                // A client may only claim hits it made itself.
                if (hit.Attacker != from) return;
                Route(hit);
                return;
            }
            // A client applies only hits aimed at itself and never forwards.
            if (hit.Target == Session.LocalId) Apply(hit);
        }

        /// <summary>
        /// Whether a hit from the network could have come from Shoot or OnTouch:
        /// a known kind, finite numbers, and melee no harder than a swing can be.
        /// </summary>
        private static bool Plausible(PvpHitMsg hit)
        {
            // Negative and non-finite damage is rejected. Only melee has an upper bound here;
            // bullet damage passes at any finite size.
            if (!float.IsFinite(hit.Damage) || hit.Damage < 0f) return false;
            if (!Finite(hit.Point) || !Finite(hit.Normal)) return false;
            if (hit.Kind == PvpHitKind.Melee) return hit.Damage <= MaxMeleeDamage;
            return hit.Kind == PvpHitKind.Bullet;
        }

        private static bool Finite(System.Numerics.Vector3 v)
            => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

        /// <summary>Mine, or someone else's to pass along: the host's part once it's decided a hit counts.</summary>
        static void Route(PvpHitMsg hit)
        {
            if (hit.Target == Session.LocalId)
            {
                Apply(hit);
                return;
            }
            // Passed along as it came.
            var w = Session.Begin(MsgType.PvpHit);
            hit.Write(w);
            // Sent only to the target's connection.
            Session.SendToClients(true, hit.Target);
        }

        private static void Apply(PvpHitMsg hit)
        {
            // Checked where the hit lands, so the receiving player's setting decides whether
            // damage applies.
            if (!MultiplayerMod.PlayerDamageAllowed) return;
            PlayerDamage.Apply(PlayerHitKind.Melee, hit.Damage, hit.Point, -hit.Normal);
            if (DevOptions.Probe)
                MelonLogger.Msg($"[probe] {hit.Attacker} hit us ({hit.Kind}) for {hit.Damage:F0}");
        }
    }

    internal sealed class RemoteAvatar
    {
        public readonly SnapshotBuffer Buffer = new SnapshotBuffer();
        public int SceneHash;

        private readonly GameObject _root;
        private readonly UnityEngine.Material _body;
        private readonly UnityEngine.Material _dark;
        private readonly Transform _head, _leftHand, _rightHand, _torso, _neck, _leftArm, _rightArm, _leftLeg, _rightLeg;
        private readonly TextMesh _nameTag;
        private readonly Transform[] _stick;
        private RemoteBody _gameBody;
        private readonly ulong _owner;

        private const float StaleAfter = 3f;           // hide avatars that stop sending
        // Thin round poles for the neck and limbs.
        private const float LimbThickness = 0.045f;

        public RemoteAvatar(string name, Color color, ulong owner = 0)
        {
            _owner = owner;
            _root = new GameObject("BrutalistickMP Avatar (" + name + ")");
            Object.DontDestroyOnLoad(_root);
            var root = _root.transform;

            _body = Visuals.MakeMaterial(color);
            // A quarter of each channel: (0.8, 0.4, 0) becomes (0.2, 0.1, 0).
            _dark = Visuals.MakeMaterial(new Color(color.r * 0.25f, color.g * 0.25f, color.b * 0.25f));

            // Head with a visor so you can tell which way another player is facing.
            _head = new GameObject("Head").transform;
            _head.SetParent(root, false);
            Visuals.Shape(PrimitiveType.Sphere, _head, _body, "Skull")
                .localScale = new Vector3(0.22f, 0.22f, 0.22f);
            var visor = Visuals.Shape(PrimitiveType.Cube, _head, _dark, "Visor");
            visor.localPosition = new Vector3(0f, 0.015f, 0.095f);
            visor.localScale = new Vector3(0.16f, 0.05f, 0.04f);

            _leftHand = Visuals.Shape(PrimitiveType.Sphere, root, _body, "LeftHand");
            _leftHand.localScale = new Vector3(0.10f, 0.10f, 0.10f);
            _rightHand = Visuals.Shape(PrimitiveType.Sphere, root, _body, "RightHand");
            _rightHand.localScale = new Vector3(0.10f, 0.10f, 0.10f);

            // A capsule torso with cylinder neck and limbs, stretched between
            // the tracked points every frame.
            _torso = Visuals.Shape(PrimitiveType.Capsule, root, _body, "Torso");
            _neck = Visuals.Shape(PrimitiveType.Cylinder, root, _body, "Neck");
            _leftArm = Visuals.Shape(PrimitiveType.Cylinder, root, _body, "LeftArm");
            _rightArm = Visuals.Shape(PrimitiveType.Cylinder, root, _body, "RightArm");
            _leftLeg = Visuals.Shape(PrimitiveType.Cylinder, root, _body, "LeftLeg");
            _rightLeg = Visuals.Shape(PrimitiveType.Cylinder, root, _body, "RightLeg");

            _stick = new[] { _head, _leftHand, _rightHand, _torso, _neck, _leftArm, _rightArm, _leftLeg, _rightLeg };

            // A name tag above the head, so players can tell who is who.
            _nameTag = Visuals.Text(root, "NameTag", 0.006f);
            if (_nameTag != null)
            {
                _nameTag.text = name;
                _nameTag.color = color;
            }

            // Hidden until Update has a pose it can show.
            _root.SetActive(false);
        }

        public void Push(in PoseMsg msg)
        {
            SceneHash = msg.SceneHash;
            Buffer.Add(msg.Time, msg.Pose);
        }

        public void Update(float deltaTime, int localSceneHash, Transform viewer)
        {
            bool has = Buffer.TrySample(deltaTime, out PoseData pose);

            // Shown only with a sampled pose, in the same scene, and a snapshot within the last 3
            // s.
            bool show = has && SceneHash == localSceneHash && Buffer.TimeSinceLastSnapshot < StaleAfter;
            if (_root.activeSelf != show) _root.SetActive(show);
            if (!show) return;

            Apply(pose, viewer);
        }

        private void Apply(in PoseData p, Transform viewer)
        {
            if (_gameBody == null)
            {
                var template = BodyTemplate.Current;
                if (template != null)
                {
                    try
                    {
                        // If building fails, _gameBody stays null and the build is tried again on
                        // every call until it succeeds.
                        _gameBody = new RemoteBody(template, _root.transform, _owner);
                        // The stick parts are hidden only after the game body is built, so a
                        // failed build leaves them visible.
                        foreach (var part in _stick) part.gameObject.SetActive(false);
                    }
                    catch (Exception e)
                    {
                        MelonLogger.Warning("Couldn't build a player body, keeping the stick figure: " + e.Message);
                    }
                }
            }

            if (_gameBody != null)
            {
                // The game's own body takes over; the stick figure below is
                // the fallback for when it couldn't be built.
                _gameBody.Apply(in p);
                PlaceNameTag(in p, viewer);
                return;
            }

            _head.position = p.HeadPos.ToU();
            _head.rotation = p.HeadRot.ToU();
            _leftHand.position = p.LeftHandPos.ToU();
            _leftHand.rotation = p.LeftHandRot.ToU();
            _rightHand.position = p.RightHandPos.ToU();
            _rightHand.rotation = p.RightHandRot.ToU();

            var chestRight = PoseMath.Rotate(p.ChestRot, System.Numerics.Vector3.UnitX);
            // Shoulders sit 0.17 m either side along the chest's right axis and 0.08 m above the
            // chest point.
            var shoulderL = p.ChestPos - chestRight * 0.17f + System.Numerics.Vector3.UnitY * 0.08f;
            var shoulderR = p.ChestPos + chestRight * 0.17f + System.Numerics.Vector3.UnitY * 0.08f;
            var collar = p.ChestPos + System.Numerics.Vector3.UnitY * 0.12f;
            var neckTop = p.HeadPos - System.Numerics.Vector3.UnitY * 0.10f;
            // Hips and feet sit either side of the pelvis's flat facing.
            var pelvisRight = PoseMath.Rotate(PoseMath.LookRotation(
                    PoseMath.FlatForward(p.PelvisRot), System.Numerics.Vector3.UnitY),
                System.Numerics.Vector3.UnitX);
            var hipL = p.PelvisPos - pelvisRight * 0.10f;
            var hipR = p.PelvisPos + pelvisRight * 0.10f;
            var footL = p.FeetPos - pelvisRight * 0.12f;
            var footR = p.FeetPos + pelvisRight * 0.12f;

            Visuals.Bone(_torso, p.PelvisPos, collar, 0.26f, 0.12f);
            Visuals.Bone(_neck, collar, neckTop, LimbThickness, 0f);
            Visuals.Bone(_leftArm, shoulderL, p.LeftHandPos, LimbThickness, 0f);
            Visuals.Bone(_rightArm, shoulderR, p.RightHandPos, LimbThickness, 0f);
            Visuals.Bone(_leftLeg, hipL, footL, 0.0585f, 0f);
            Visuals.Bone(_rightLeg, hipR, footR, 0.0585f, 0f);
            PlaceNameTag(in p, viewer);
        }

        /// <summary>
        /// Floats the name tag above the head, turned so the viewer can read it.
        /// </summary>
        private void PlaceNameTag(in PoseData p, Transform viewer)
        {
            if (_nameTag == null) return;
            var anchor = p.HeadPos + System.Numerics.Vector3.UnitY * 0.30f;
            var tag = _nameTag.transform;
            tag.position = anchor.ToU();
            if (viewer != null)
            {
                var away = anchor - viewer.position.ToN();
                // A viewer standing on the anchor would give a zero look direction, so the last
                // rotation is kept.
                if (away.LengthSquared() > 1e-4f)
                    tag.rotation = PoseMath.LookRotation(away, System.Numerics.Vector3.UnitY).ToU();
            }
        }

        public void Destroy()
        {
            // Run before the objects go, otherwise entries keyed to destroyed colliders would stay
            // in the table.
            PvpSync.ForgetHitboxes(_owner);
            if (PlayerRig.IsAlive(_root)) Object.Destroy(_root);
            if (PlayerRig.IsAlive(_body)) Object.Destroy(_body);
            if (PlayerRig.IsAlive(_dark)) Object.Destroy(_dark);
        }
    }
}
