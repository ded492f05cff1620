// Stand-in for the game's content: its scenes, made by code (the game's scene files are not
// written), the player's rig, the enemies, items and bullets as prefabs, and the spawn gun's
// catalog. Every mesh is a blank placeholder named after the part it stands for.
using System.Runtime.CompilerServices;
using Il2CppActiveRagdoll;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    internal static class World
    {
        private static readonly Material Placeholder = new(Shader.Find("Universal Render Pipeline/Lit")) { name = "Placeholder" };
        private static readonly AudioClip Shot = new() { name = "Gunshot" };
        private static GameObject _enemyBullet, _pistolBullet, _vest, _pistol, _crate;
        private static GameObject[] _hats, _ranged, _melee, _zombies;
        private static GameObject _dummy;

        /// <summary>The game's build: its scenes, first the one it starts in, and the spawn gun's catalog.</summary>
#pragma warning disable CA2255 // the game's content is there as soon as the engine is
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void AddToBuild()
        {
            SceneManager.AddToBuild("MainMenuScene", MainMenu);
            SceneManager.AddToBuild("MainHub", MainHub);
            SceneManager.AddToBuild("Farmland", Farmland);

            _enemyBullet = Bullet("EnemyBullet", 2f);
            _pistolBullet = Bullet("9mmBullet", 25f);
            _vest = GameObject.MakePrefab(Piece("Vest", null, Vector3.zero, new Vector3(0.38f, 0.4f, 0.24f)));
            _hats = new[] { "Cap", "Helmet", "Beanie" }.Select(n => GameObject.MakePrefab(Piece(n, null, new Vector3(0, 0.14f, 0), new Vector3(0.24f, 0.1f, 0.26f)))).ToArray();
            _ranged = new[] { Enemy("Handgun", ranged: "Pistol"), Enemy("Rifleman", ranged: "Rifle") };
            _melee = new[] { Enemy("Brawler", melee: true) };
            _zombies = new[] { Enemy("Zombie", zombie: true) };
            _dummy = Enemy("Dummy");
            _pistol = Pistol();
            _crate = Grabbable(GameObject.MakePrefab(Piece("Crate", null, Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f))));

            SpawnGunManager.spawnableItems = new Il2CppSystem.Collections.Generic.List<SpawnableItemInfo>();
            void Entry(string name, SpawnableItemInfo.SpawnableType type, GameObject prefab)
                => SpawnGunManager.spawnableItems.Add(new SpawnableItemInfo { spawnableName = name, spawnableType = type, itemPrefab = prefab });
            Entry("9mm Pistol", SpawnableItemInfo.SpawnableType.Weapon, _pistol);
            Entry("Crate", SpawnableItemInfo.SpawnableType.Item, _crate);
            foreach (var enemy in _ranged.Concat(_melee).Concat(_zombies)) Entry(enemy.name, SpawnableItemInfo.SpawnableType.Enemy, enemy);
        }

        // ---- scenes ----------------------------------------------------------------------------

        private static void MainMenu()
        {
            Menu();
            PlayerRig();
        }

        private static void MainHub()
        {
            Menu();
            PlayerRig();
            var board = new GameObject("MissionBoard").AddComponent<MissionAcceptUI>();
            board.transform.position = new Vector3(0, 1.5f, 2f);
            board.missions.Add(new MissionData
            {
                sceneName = "Farmland", waveLength = 6, enemyType = 0, waveType = EnemyWaveSpawner.WaveType.Normal, waveReward = 100,
                waveDifficulty = 1, itemsToUnlock = new[] { "9mmPistol" }, optionalObjective = "Headshots", optionalObjectiveCount = 3, optionalObjectiveReward = 50,
            });
        }

        private static void Farmland()
        {
            Menu();
            PlayerRig();

            var complete = new GameObject("MissionComplete").AddComponent<MissionComplete>();
            complete.display = Sign("CompleteSign", complete.transform, new Vector3(0, 2.5f, 4f));
            var spawner = new GameObject("WaveSpawner").AddComponent<EnemyWaveSpawner>();
            spawner.rangedPrefabs = _ranged;
            spawner.meleePrefabs = _melee;
            spawner.zombiePrefabs = _zombies;
            spawner.dummyEnemyPrefab = _dummy;
            spawner.missionComplete = complete;
            spawner.spawnPoints = new[] { new Vector3(-6, 0, 12), new Vector3(0, 0, 14), new Vector3(6, 0, 12) }.Select(at =>
            {
                var point = Piece("SpawnPoint", spawner.transform, at, Vector3.zero).transform;
                point.rotation = Quaternion.Euler(0, 180, 0);
                return point;
            }).ToArray();
            var kills = new GameObject("KillCounter").AddComponent<KillCounterScript>();
            kills.display = Sign("KillBoard", kills.transform, new Vector3(-2f, 2f, 4f));

            var wall = Piece("WeaponWall", null, new Vector3(1f, 0, 0.6f), new Vector3(1.5f, 2f, 0.1f));
            var pistol = UnityEngine.Object.Instantiate(_pistol, wall.transform);
            pistol.name = "9mmPistol";
            pistol.transform.localPosition = new Vector3(0, 1.2f, -0.1f);
            var crate = UnityEngine.Object.Instantiate(_crate, new Vector3(-1.5f, 0.2f, 1f), Quaternion.identity);
            crate.name = "Crate";
            var gun = new GameObject("SpawnGun").AddComponent<SpawnGunManager>();
            gun.currentSpawnableItem = SpawnGunManager.spawnableItems[0];
            gun.spawnableTargetPos = new Vector3(0, 1f, 2f);
        }

        private static void Menu() => new GameObject("Menu").AddComponent<MenuUIManager>();

        private static TextMesh Sign(string name, Transform parent, Vector3 at)
            => Piece(name, parent, at, Vector3.zero).AddComponent<TextMesh>();

        // ---- the player --------------------------------------------------------------------------

        /// <summary>The player, standing at the scene's origin looking along +Z.</summary>
        private static void PlayerRig()
        {
            var root = Piece("Hexa4Rig", null, Vector3.zero, Vector3.zero);
            var player = root.AddComponent<HexaBodyPlayer4>();
            var health = root.AddComponent<PlayerHealthManager>();
            var refs = root.AddComponent<PlayerStaticReferences>();

            var cameraRig = Piece("CameraRig", root.transform, Vector3.zero, Vector3.zero).transform;
            var camera = Piece("Camera", cameraRig, new Vector3(0, 1.7f, 0), Vector3.zero);
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            player.Camera = camera.transform;
            player.LeftController = Piece("LeftController", cameraRig, new Vector3(-0.25f, 1.2f, 0.35f), Vector3.zero).transform;
            player.RightController = Piece("RightController", cameraRig, new Vector3(0.25f, 1.2f, 0.35f), Vector3.zero).transform;
            player.LeftHandRigidBody = Hand(root.transform, "Left", -0.25f);
            player.RightHandRigidBody = Hand(root.transform, "Right", 0.25f);
            health.display = Sign("HealthDisplay", player.LeftHandRigidBody.transform, new Vector3(0, 0.06f, 0));

            var body = Piece("PhysicalUpperbody", root.transform, Vector3.zero, Vector3.zero).transform;
            // No collider on the head, so a shot from the player's own eyes is not stopped by it.
            var head = Piece("Head", body, new Vector3(0, 1.7f, 0), new Vector3(0.2f, 0.24f, 0.22f));
            BodyBridge(head, health, 2f);
            Piece("Eyeball_L", head.transform, new Vector3(-0.03f, 0.03f, 0.09f), new Vector3(0.03f, 0.03f, 0.03f));
            Piece("Eyeball_R", head.transform, new Vector3(0.03f, 0.03f, 0.09f), new Vector3(0.03f, 0.03f, 0.03f));
            Piece("Jaw", head.transform, new Vector3(0, -0.08f, 0.04f), new Vector3(0.1f, 0.04f, 0.08f));
            var chest = Piece("PlayerUpperChest", body, new Vector3(0, 1.4f, 0), new Vector3(0.34f, 0.3f, 0.2f));
            BodyBridge(chest, health, 1f).AddComponent<BoxCollider>().size = new Vector3(0.34f, 0.3f, 0.2f);
            Piece("Collarbone_L", chest.transform, new Vector3(-0.1f, 0.12f, 0), new Vector3(0.14f, 0.03f, 0.03f));
            Piece("Collarbone_R", chest.transform, new Vector3(0.1f, 0.12f, 0), new Vector3(0.14f, 0.03f, 0.03f));
            Piece("MiddleChest", body, new Vector3(0, 1.2f, 0), new Vector3(0.3f, 0.15f, 0.18f));
            Piece("PlayerPelvis", body, new Vector3(0, 1f, 0), new Vector3(0.3f, 0.15f, 0.2f));
            foreach (var (side, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                Piece("Shoulder_" + side, body, new Vector3(0.22f * x, 1.27f, 0), new Vector3(0.08f, 0.26f, 0.08f));
                Piece("Elbow_" + side, body, new Vector3(0.22f * x, 1.01f, 0), new Vector3(0.07f, 0.26f, 0.07f));
                Piece("Hip_" + side, body, new Vector3(0.1f * x, 0.72f, 0), new Vector3(0.11f, 0.4f, 0.11f));
                Piece("Knee_" + side, body, new Vector3(0.1f * x, 0.3f, 0), new Vector3(0.09f, 0.42f, 0.09f));
                Piece("Foot_" + side, body, new Vector3(0.1f * x, 0.04f, 0.05f), new Vector3(0.1f, 0.08f, 0.25f));
            }

            var pelvis = Piece("PlayerHexaPelvis", root.transform, new Vector3(0, 1f, 0), Vector3.zero);
            var capsule = BodyBridge(pelvis, health, 0.6f).AddComponent<CapsuleCollider>();
            capsule.radius = 0.16f;
            capsule.height = 0.45f;
            player.Pelvis = pelvis.GetComponent<Rigidbody>();
            player.Chest = chest.transform;
            var ball = Piece("LocoBall", root.transform, new Vector3(0, 0.25f, 0), Vector3.zero);
            player.LocoBall = Kinematic(ball);
            player.LocoCollider = ball.AddComponent<SphereCollider>();
            player.LocoCollider.radius = 0.25f;

            refs.pelvis = pelvis;
            refs.upperChest = chest;
            refs.head = head;
        }

        private static Rigidbody Hand(Transform root, string side, float x)
        {
            var hand = Piece(side + "Hand", root, new Vector3(x, 1.2f, 0.35f), Vector3.zero);
            hand.AddComponent<SphereCollider>().radius = 0.05f;
            hand.AddComponent<HVRHandGrabber>().IsLeftHand = side == "Left";
            Piece(side + "HandModel", hand.transform, Vector3.zero, new Vector3(0.09f, 0.04f, 0.18f));
            return Kinematic(hand);
        }

        private static GameObject BodyBridge(GameObject part, PlayerHealthManager health, float multiplier)
        {
            Kinematic(part);
            var bridge = part.AddComponent<PlayerDamageBridge>();
            bridge.healthManager = health;
            bridge.dmgMultiplier = multiplier;
            return part;
        }

        private static Rigidbody Kinematic(GameObject go)
        {
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            return body;
        }

        // ---- enemies ---------------------------------------------------------------------------

        /// <summary>An enemy prefab: a root with health and AI over a body of bones with rigidbodies and bridges.</summary>
        private static GameObject Enemy(string name, string ranged = null, bool melee = false, bool zombie = false)
        {
            var root = new GameObject(name);
            var health = root.AddComponent<StickHealth>();
            root.AddComponent<EnemyAIManager>().enemyType = ranged != null ? 1 : melee ? 2 : zombie ? 3 : 0;

            var hips = Bone("Hips", root.transform, new Vector3(0, 1f, 0), new Vector3(0.3f, 0.2f, 0.2f), "pelvis", 1f, health);
            var chest = Bone("UpperChest", hips.transform, new Vector3(0, 0.35f, 0), new Vector3(0.35f, 0.35f, 0.2f), "chest", 1f, health);
            var head = Bone("Head", chest.transform, new Vector3(0, 0.35f, 0), new Vector3(0.22f, 0.24f, 0.22f), "head", 3f, health);
            Grabbable(chest);
            Grabbable(head);
            head.AddComponent<StickHatOnStart>().hats = _hats;
            health.pelvisTransform = hips.transform;
            health.pelvisRb = hips.GetComponent<Rigidbody>();
            var hands = new Dictionary<string, GameObject>();
            foreach (var (side, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                var shoulder = Bone("Shoulder_" + side, chest.transform, new Vector3(0.25f * x, 0.1f, 0), new Vector3(0.08f, 0.28f, 0.08f), "arm", 0.5f, health);
                var elbow = Bone("Elbow_" + side, shoulder.transform, new Vector3(0, -0.28f, 0), new Vector3(0.07f, 0.26f, 0.07f), "arm", 0.5f, health);
                elbow.AddComponent<SliceOnInputCustom>();
                hands[side] = Bone("Hand_" + side, elbow.transform, new Vector3(0, -0.22f, 0.05f), new Vector3(0.08f, 0.1f, 0.08f), "hand", 0.3f, health);
                var thigh = Bone("Thigh_" + side, hips.transform, new Vector3(0.12f * x, -0.3f, 0), new Vector3(0.1f, 0.4f, 0.1f), "leg", 0.5f, health);
                Bone("Knee_" + side, thigh.transform, new Vector3(0, -0.45f, 0), new Vector3(0.09f, 0.42f, 0.09f), "leg", 0.5f, health);
            }
            Piece("HealthBar", head.transform, new Vector3(0, 0.4f, 0), Vector3.zero).AddComponent<Canvas>();

            if (ranged != null || melee || zombie)
            {
                var move = root.AddComponent<MovementBasic>();
                var fov = root.AddComponent<EnemyFOV>();
                fov.viewConeStartPosition = head.transform;
                fov.layerMask = Physics.DefaultRaycastLayers;
                var clothes = root.AddComponent<RandomClothesColorOnStart>();
                clothes.clothes = new Renderer[] { hips.GetComponent<MeshRenderer>(), chest.GetComponent<MeshRenderer>() };
                clothes.vest = _vest;
                clothes.chest = chest.transform;
                if (ranged != null) move.stopDistance = 8f;
                if (zombie)
                {
                    move.speed = 0.8f;
                    move.stopDistance = 0.5f;
                }
            }
            if (ranged != null)
            {
                var gunPiece = Piece(ranged, hands["R"].transform, new Vector3(0, -0.05f, 0.1f), new Vector3(0.04f, 0.12f, ranged == "Rifle" ? 0.7f : 0.18f));
                var muzzle = Piece("Muzzle", gunPiece.transform, new Vector3(0, 0, ranged == "Rifle" ? 0.4f : 0.12f), Vector3.zero);
                var gun = root.AddComponent<StickGunManager>();
                gun.bulletSpawnTransform = muzzle.transform;
                gun.bulletPrefab = _enemyBullet;
                gun.fireSoundSource = gunPiece.AddComponent<AudioSource>();
                gun.fireSounds = new[] { Shot };
                gun.muzzleFlashParticles = muzzle.AddComponent<ParticleSystem>();
                gun.rHandTarget = hands["R"].transform;
                gun.lHandTarget = hands["L"].transform;
                if (ranged == "Rifle") gun.fireInterval = 4f;
            }
            if (melee)
            {
                var bat = Piece("Bat", hands["R"].transform, new Vector3(0, -0.05f, 0.3f), new Vector3(0.06f, 0.06f, 0.6f));
                bat.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.06f, 0.6f);
                bat.AddComponent<Rigidbody>().mass = 2f;
                bat.AddComponent<EnemyMeleeManager>();
                Trigger("Grip_L", hands["L"].transform, 0.1f).AddComponent<GrabScript>();
            }
            if (zombie)
            {
                var claw = Trigger("Claw_R", hands["R"].transform, 0.1f).AddComponent<ZombieAttackTrigger>();
                claw.zombiePelvis = hips.transform;
                Trigger("Claw_L", hands["L"].transform, 0.1f).AddComponent<ZombieGrabScript>();
                Trigger("Mouth", head.transform, 0.1f).AddComponent<ZombieAttackingManager>();
                Trigger("Swipe", chest.transform, 0.7f).AddComponent<ZombieSwipeAttackManager>();
            }
            return GameObject.MakePrefab(root);
        }

        private static GameObject Bone(string name, Transform parent, Vector3 at, Vector3 size, string region, float multiplier, StickHealth health)
        {
            var bone = Piece(name, parent, at, size);
            bone.layer = LayerMask.NameToLayer("Enemy");
            bone.AddComponent<BoxCollider>().size = size;
            bone.AddComponent<Rigidbody>().drag = 10f;
            var bridge = bone.AddComponent<ColliderBridge>();
            bridge.damageRegion = region;
            bridge.damageMultiplier = multiplier;
            bridge.stickHealth = health;
            bridge.bulletCalibers.Add("9mm");
            bridge.bulletCalibers.Add("5.56");
            return bone;
        }

        private static GameObject Trigger(string name, Transform parent, float radius)
        {
            var go = Piece(name, parent, Vector3.zero, Vector3.zero);
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = radius;
            sphere.isTrigger = true;
            return go;
        }

        // ---- items -----------------------------------------------------------------------------

        private static GameObject Pistol()
        {
            var pistol = Grabbable(Piece("9mmPistol", null, Vector3.zero, new Vector3(0.04f, 0.14f, 0.2f)));
            var gun = pistol.AddComponent<HVRGunBase>();
            gun.BulletPrefab = _pistolBullet;
            gun.BulletOrigin = Piece("Muzzle", pistol.transform, new Vector3(0, 0.04f, 0.12f), Vector3.zero).transform;
            var sounds = pistol.AddComponent<HVRGunSounds>();
            sounds.source = pistol.AddComponent<AudioSource>();
            sounds.fire = new AudioClip { name = "9mm shot" };
            return GameObject.MakePrefab(pistol);
        }

        /// <summary>Something a hand can take: a collider, a body and the grabbable.</summary>
        private static GameObject Grabbable(GameObject go)
        {
            if (go.GetComponent<Collider>() == null) go.AddComponent<BoxCollider>().size = go.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            if (go.GetComponent<Rigidbody>() == null) go.AddComponent<Rigidbody>().drag = 2f;
            go.AddComponent<HVRGrabbable>();
            return go;
        }

        private static GameObject Bullet(string name, float damage)
        {
            var bullet = Piece(name, null, Vector3.zero, new Vector3(0.01f, 0.01f, 0.03f));
            bullet.AddComponent<Rigidbody>().useGravity = false;
            bullet.AddComponent<BulletManager>().bulletDamage = damage;
            return GameObject.MakePrefab(bullet);
        }

        /// <summary>A named object, with a blank placeholder mesh of the given size unless that is zero.</summary>
        private static GameObject Piece(string name, Transform parent, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            if (size.magnitude > 0f)
            {
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh(name, size);
                go.AddComponent<MeshRenderer>().sharedMaterial = Placeholder;
            }
            return go;
        }
    }
}
