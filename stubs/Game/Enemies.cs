// Stand-in for the game: the wave spawner, enemies and their parts. An enemy is a root with its
// health, AI and gun, over bones with rigidbodies and collider bridges. Plain behaviour: enemies
// walk to their target, shoot or swing at it, take queued damage and die; cosmetics roll on
// Unity's Random when they start.
using System.Runtime.CompilerServices;
using Il2CppActiveRagdoll;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppActiveRagdoll
{
    public sealed class StickHealth : MonoBehaviour
    {
        public enum DamageType { Bullet, StickHead, KatanaBlade, ThrownKatana, Blunt, Melee }

        public struct DamageInfo
        {
            public DamageType damageType;
            public float damageAmount;
            public float consciousnessDamageAmount;
            public ColliderBridge colBridge;
            public string damageRegion;
            public bool isThroatSlit;
        }

        public float StickCurrentHealth = 100f;
        public float StickCurrentCP = 100f;
        public bool isDead;
        public DamageType causeOfDeath;
        public Transform pelvisTransform;
        public Rigidbody pelvisRb;
        public Il2CppSystem.Collections.Generic.List<DamageInfo> damageInfoList = new();

        private float _busyUntil;
        private bool _held;

        /// <summary>Staggering, thrown off balance or held: no walking or attacking for now.</summary>
        public bool Busy => isDead || _held || Time.time < _busyUntil;

        public void ReceivedGeneralDamage(float amount, DamageType damageType, string damageRegion, ColliderBridge colBridge)
            => damageInfoList.Add(new DamageInfo { damageAmount = amount, damageType = damageType, damageRegion = damageRegion, colBridge = colBridge });

        private void Update()
        {
            if (isDead || damageInfoList.Count == 0) return;
            var last = damageInfoList[damageInfoList.Count - 1];
            foreach (var d in damageInfoList)
            {
                StickCurrentHealth -= d.damageAmount;
                StickCurrentCP -= d.consciousnessDamageAmount;
                if (d.isThroatSlit) StickCurrentHealth = 0f;
            }
            damageInfoList.Clear();
            if (StickCurrentHealth <= 0f) Die(last.damageType, last.damageRegion);
        }

        private void Die(DamageType cause, string region)
        {
            isDead = true;
            causeOfDeath = cause;
            foreach (var b in transform.root.GetComponentsInChildren<MonoBehaviour>(true))
                if (b is Il2Cpp.MovementBasic or Il2Cpp.StickGunManager or Il2Cpp.EnemyMeleeManager or Il2Cpp.EnemyFOV) b.enabled = false;
            Il2Cpp.KillCounterScript.instanceOfThis?.CountKill(cause, region);
            FindObjectOfType<Il2Cpp.EnemyWaveSpawner>()?.StickDeathRegen(cause);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitByBullet() => StartStaggering();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartStaggering() => _busyUntil = MathF.Max(_busyUntil, Time.time + 0.5f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartFlailingOrProtecting() => _busyUntil = MathF.Max(_busyUntil, Time.time + 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceUnbalance() => ForceUnbalance(false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceUnbalance(bool fallOver) => _busyUntil = MathF.Max(_busyUntil, Time.time + (fallOver ? 3f : 1.5f));

        public void IsBeingHeld(bool held) => _held = held;
    }

    /// <summary>Passes hits on one of an enemy's parts on to its health, by region.</summary>
    public sealed class ColliderBridge : MonoBehaviour
    {
        public string damageRegion = "body";
        public float damageMultiplier = 1f;
        public Il2CppSystem.Collections.Generic.List<string> bulletCalibers = new();
        public StickHealth stickHealth;
        public int wounds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitByBullet(float damage, string caliber, Vector3 hitPosition, Vector3 rayDir, Vector3 hitNormal, float exitWoundGoreValue)
        {
            wounds++;
            if (stickHealth == null) return;
            stickHealth.ReceivedGeneralDamage(damage * damageMultiplier, StickHealth.DamageType.Bullet, damageRegion, this);
            if (!stickHealth.isDead) stickHealth.HitByBullet();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitedBullet(Vector3 hitPosition, Vector3 hitNormal, string caliber, Vector3 exitDirection, float exitWoundGoreValue) => wounds++;

        /// <summary>A hard knock hurts; a touch doesn't.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            var speed = collision.relativeVelocity.magnitude;
            if (stickHealth != null && speed > 4f)
                stickHealth.ReceivedGeneralDamage(speed * 2f * damageMultiplier, StickHealth.DamageType.Blunt, damageRegion, this);
        }
    }
}

namespace Il2Cpp
{
    public sealed class EnemyWaveSpawner : MonoBehaviour
    {
        public enum WaveType { Normal, Breach }

        public bool spawnerActive;
        public WaveType waveType;
        public int waveDifficulty = 1;
        /// <summary>0 for ranged and melee enemies mixed, 1 ranged, 2 melee, 3 zombies.</summary>
        public int enemyType;
        public int waveEnemyCount = 6, waveEnemyCurrentCount, enemiesCurrentlyAlive, enemiesAliveAtOnce = 3;
        public int breachEnemyCount, breachEnemyCurrentCount, breachDeadBodiesCount;
        public int maxDeadBodies = 3;
        public bool allBreachEnemiesKilled;
        public Il2CppReferenceArray<GameObject> rangedPrefabs, meleePrefabs, zombiePrefabs;
        public GameObject dummyEnemyPrefab;
        public Transform[] spawnPoints = Array.Empty<Transform>();
        public Il2CppSystem.Collections.Generic.List<StickHealth> stickHealthScripts = new();
        public MissionComplete missionComplete;

        private float _nextSpawn;
        private int _killsBeforeWave;

        private void Start()
        {
            var mission = MissionAcceptUI.acceptedMission;
            if (mission == null || mission.sceneName != gameObject.scene.name) return;
            waveEnemyCount = mission.waveLength;
            breachEnemyCount = mission.breachEnemyCount;
            enemyType = mission.enemyType;
            waveType = mission.waveType;
            waveDifficulty = mission.waveDifficulty;
        }

        private void Update()
        {
            var kills = KillCounterScript.instanceOfThis;
            if (missionComplete != null && !missionComplete.isMissionComplete && kills != null && waveEnemyCount > 0
                && kills.killsCounted - _killsBeforeWave >= waveEnemyCount + breachEnemyCount)
                missionComplete.Show();

            if (!spawnerActive || Time.time < _nextSpawn || enemiesCurrentlyAlive >= enemiesAliveAtOnce) return;
            _nextSpawn = Time.time + 2f;
            if (waveEnemyCurrentCount < waveEnemyCount) SpawnNewEnemy();
            else if (breachEnemyCurrentCount < breachEnemyCount) SpawnNewAIEnemy();
        }

        /// <summary>
        /// Makes one enemy of the wave's type, its prefab picked on Unity's Random; a mixed wave
        /// takes turns between ranged and melee.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject InstantiateEnemy(int enemNum)
        {
            var list = enemyType switch
            {
                1 => rangedPrefabs,
                2 => meleePrefabs,
                3 => zombiePrefabs,
                _ => enemNum % 2 == 0 ? rangedPrefabs : meleePrefabs,
            };
            var prefab = list is { Length: > 0 } ? list[UnityEngine.Random.Range(0, list.Length)] : dummyEnemyPrefab;
            return Instantiate(prefab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnNewEnemy() => Spawn(waveEnemyCurrentCount++);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnNewAIEnemy() => Spawn(waveEnemyCount + breachEnemyCurrentCount++);

        private void Spawn(int enemNum)
        {
            var enemy = InstantiateEnemy(enemNum);
            if (spawnPoints.Length > 0)
            {
                var at = spawnPoints[enemNum % spawnPoints.Length];
                enemy.transform.position = at.position;
                enemy.transform.rotation = at.rotation;
            }
            enemiesCurrentlyAlive++;
            stickHealthScripts.Add(enemy.GetComponentInChildren<StickHealth>());
        }

        /// <summary>An enemy died: room for the next, and the oldest bodies beyond the limit are cleared away.</summary>
        public void StickDeathRegen(StickHealth.DamageType cause)
        {
            enemiesCurrentlyAlive = Math.Max(0, enemiesCurrentlyAlive - 1);
            var dead = stickHealthScripts.Where(h => h != null && h.isDead).ToList();
            for (int i = 0; i < dead.Count - maxDeadBodies; i++)
            {
                stickHealthScripts.Remove(dead[i]);
                Destroy(dead[i].transform.root.gameObject);
            }
            if (waveEnemyCurrentCount >= waveEnemyCount && breachEnemyCurrentCount >= breachEnemyCount && enemiesCurrentlyAlive == 0)
                allBreachEnemiesKilled = true;
        }

        public void NextWave()
        {
            _killsBeforeWave = KillCounterScript.instanceOfThis?.killsCounted ?? 0;
            waveEnemyCurrentCount = breachEnemyCurrentCount = 0;
            allBreachEnemiesKilled = false;
            spawnerActive = true;
        }
    }

    public sealed class EnemyAIManager : MonoBehaviour
    {
        public int enemyType;
        public bool isAIActivated;

        private void Start() => isAIActivated = true;
    }

    /// <summary>Walks the enemy toward the player's pelvis and turns it to face them.</summary>
    public sealed class MovementBasic : MonoBehaviour
    {
        public GameObject targetObject;
        public GameObject playerPelvisObject;
        public Transform targetTransformObject;
        public float speed = 1.2f;
        public float stopDistance = 1f;

        private void Start()
        {
            if (playerPelvisObject == null) playerPelvisObject = PlayerStaticReferences.playerHexaPelvisStatic;
        }

        private void Update()
        {
            var health = GetComponent<StickHealth>();
            targetObject = playerPelvisObject;
            if (playerPelvisObject == null || health != null && health.Busy) return;
            var root = transform.root;
            var to = playerPelvisObject.transform.position - root.position;
            to.y = 0;
            if (to.magnitude < 0.01f) return;
            root.rotation = Quaternion.LookRotation(to);
            if (to.magnitude > stopDistance) root.position += to.normalized * MathF.Min(speed * Time.deltaTime, to.magnitude - stopDistance);
        }
    }

    /// <summary>Whether the enemy can see its player: near enough, from its eyes.</summary>
    public sealed class EnemyFOV : MonoBehaviour
    {
        public GameObject playerObject;
        public LayerMask layerMask;
        public Transform viewConeStartPosition;
        public float viewDistance = 25f;
        public bool canSeePlayer;

        private void Start()
        {
            if (playerObject == null) playerObject = PlayerStaticReferences.playerUpperChestStatic;
        }

        private void Update()
        {
            var eyes = viewConeStartPosition != null ? viewConeStartPosition : transform;
            canSeePlayer = playerObject != null && playerObject.activeInHierarchy
                && Vector3.Distance(eyes.position, playerObject.transform.position) < viewDistance;
        }
    }

    /// <summary>Shoots at its target from the muzzle while it can see the player.</summary>
    public sealed class StickGunManager : MonoBehaviour
    {
        public GameObject gunTarget;
        public GameObject headTarget;
        public Transform rHandTarget, lHandTarget;
        public Transform bulletSpawnTransform;
        public GameObject bulletPrefab;
        public float bulletSpeed = 40f;
        public float fireInterval = 5f;
        public ParticleSystem muzzleFlashParticles;
        public AudioSource fireSoundSource;
        public AudioClip[] fireSounds = Array.Empty<AudioClip>();

        private float _nextShot;

        private void Start()
        {
            if (gunTarget == null) gunTarget = PlayerStaticReferences.playerUpperChestStatic;
            if (headTarget == null) headTarget = PlayerStaticReferences.playerHeadStatic;
            _nextShot = Time.time + fireInterval;
        }

        private void Update()
        {
            var health = GetComponent<StickHealth>();
            var fov = GetComponent<EnemyFOV>();
            if (gunTarget == null || bulletSpawnTransform == null || Time.time < _nextShot) return;
            if (health != null && health.Busy || fov != null && !fov.canSeePlayer) return;
            _nextShot = Time.time + fireInterval;
            bulletSpawnTransform.rotation = Quaternion.LookRotation(gunTarget.transform.position - bulletSpawnTransform.position);
            FireGun();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireGun()
        {
            if (muzzleFlashParticles != null) muzzleFlashParticles.Play();
            if (fireSoundSource != null && fireSounds.Length > 0) fireSoundSource.PlayOneShot(fireSounds[0]);
            var bullet = Instantiate(bulletPrefab, bulletSpawnTransform.position, bulletSpawnTransform.rotation);
            bullet.GetComponent<Rigidbody>().velocity = bulletSpawnTransform.forward * bulletSpeed;
        }
    }

    /// <summary>A bullet in flight: casts along its path each frame and hits the first part it meets.</summary>
    public sealed class BulletManager : MonoBehaviour
    {
        public float bulletDamage = 2f;
        public float bulletHitForce = 10f;
        public string caliber = "9mm";
        public float lifetime = 3f;

        private float _dieAt;

        private void Start() => _dieAt = Time.time + lifetime;

        private void Update()
        {
            if (Time.time > _dieAt) Destroy(gameObject);
            else BulletRaycast();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BulletRaycast()
        {
            var velocity = GetComponent<Rigidbody>().velocity;
            var step = velocity.magnitude * Time.deltaTime;
            if (step <= 0f || !Physics.Raycast(transform.position, velocity, out var hit, step, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
            var dir = velocity.normalized;
            if (hit.collider.GetComponent<ColliderBridge>() is { } bridge)
            {
                bridge.HitByBullet(bulletDamage, caliber, hit.point, dir, hit.normal, 0.5f);
                hit.rigidbody?.AddForceAtPosition(dir * bulletHitForce, hit.point, ForceMode.Impulse);
            }
            else if (hit.collider.GetComponent<PlayerDamageBridge>() is { } player) player.HitByBullet(bulletDamage, hit.point, dir);
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) => Destroy(gameObject);
    }

    /// <summary>On an enemy's weapon: swings it at the player's head when it is in reach.</summary>
    public sealed class EnemyMeleeManager : MonoBehaviour
    {
        public Transform playerBodyPart;
        public float reach = 1.6f;
        public float swingSpeed = 3f;
        public float swingInterval = 1.5f;

        private Vector3 _rest;
        private float _nextSwing, _swingEnds;

        private void Start()
        {
            if (playerBodyPart == null && PlayerStaticReferences.playerHeadStatic != null)
                playerBodyPart = PlayerStaticReferences.playerHeadStatic.transform;
            _rest = transform.localPosition;
        }

        private void Update()
        {
            var weapon = GetComponent<Rigidbody>();
            if (_swingEnds > 0f && Time.time >= _swingEnds)
            {
                _swingEnds = 0f;
                weapon.velocity = Vector3.zero;
                transform.localPosition = _rest;
            }
            var health = transform.root.GetComponent<StickHealth>();
            if (playerBodyPart == null || Time.time < _nextSwing || health != null && health.Busy) return;
            if (Vector3.Distance(transform.position, playerBodyPart.position) > reach) return;
            _nextSwing = Time.time + swingInterval;
            _swingEnds = Time.time + 0.5f;
            weapon.velocity = (playerBodyPart.position - transform.position).normalized * swingSpeed;
        }

        /// <summary>The blow landed: the weapon stops there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            if (_swingEnds > 0f) GetComponent<Rigidbody>().velocity = Vector3.zero;
        }
    }

    /// <summary>A zombie's hands: a blow on whatever part of the player they touch.</summary>
    public sealed class ZombieAttackTrigger : MonoBehaviour
    {
        public float damage = 10f, hitForce = 5f;
        public Transform zombiePelvis;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerDamageBridge>() is { } bridge)
                bridge.HitByZombie(other.ClosestPoint(transform.position), damage, zombiePelvis, hitForce);
        }
    }

    /// <summary>A zombie's mouth: bites the part of the player that comes into it.</summary>
    public sealed class ZombieAttackingManager : MonoBehaviour
    {
        public float biteDamage = 15f;

        private void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerDamageBridge>() is { } bridge) PlayerEnteredTrigger(bridge);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerEnteredTrigger(PlayerDamageBridge bridge) => bridge.BittenByZombie(biteDamage);
    }

    /// <summary>A zombie's swipe: a blow from its pelvis outward when the player steps in reach.</summary>
    public sealed class ZombieSwipeAttackManager : MonoBehaviour
    {
        public float damage = 8f, hitForce = 3f;

        private void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerDamageBridge>() is { } bridge) PlayerEnteredTrigger(bridge);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerEnteredTrigger(PlayerDamageBridge bridge)
            => bridge.HitByZombie(bridge.transform.position, damage, transform.root, hitForce);
    }

    /// <summary>A zombie's grip: takes hold of the player part it closes on.</summary>
    public sealed class ZombieGrabScript : MonoBehaviour
    {
        public Transform grabbed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerDamageBridge>() != null) grabbed = other.transform;
        }
    }

    /// <summary>An enemy's free hand: takes hold of the player part it closes on.</summary>
    public sealed class GrabScript : MonoBehaviour
    {
        public Transform grabbed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerDamageBridge>() != null) grabbed = other.transform;
        }
    }

    /// <summary>Puts one of the hats on the head, or none, as Unity's Random falls.</summary>
    public sealed class StickHatOnStart : MonoBehaviour
    {
        public GameObject[] hats = Array.Empty<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var pick = UnityEngine.Random.Range(0, hats.Length + 1);
            if (pick < hats.Length) Instantiate(hats[pick], transform);
        }
    }

    /// <summary>Dyes the clothes a colour from Unity's Random, and sometimes adds a vest on the chest.</summary>
    public sealed class RandomClothesColorOnStart : MonoBehaviour
    {
        public Renderer[] clothes = Array.Empty<Renderer>();
        public GameObject vest;
        public Transform chest;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var color = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
            foreach (var r in clothes) r.sharedMaterial = new Material(r.sharedMaterial) { color = color };
            if (vest != null && chest != null && UnityEngine.Random.value < 0.5f) Instantiate(vest, chest);
        }
    }

    /// <summary>A limb that can be cut: the cut-off piece falls away as a body of its own.</summary>
    public sealed class SliceOnInputCustom : MonoBehaviour
    {
        public bool canSlice = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitiateSlicing(Plane slicePlaneWorld, Vector3 hitPoint, Vector3 worldVelocity, Rigidbody slicerRb,
            Il2CppReferenceArray<Collider> ignoredColliders, Rigidbody directlyConnectedRb, float reEnableCollisionDistance, Rigidbody parentRb)
        {
            if (!canSlice) return;
            canSlice = false;
            var piece = new GameObject(name + " (cut)");
            piece.transform.position = hitPoint;
            piece.transform.rotation = transform.rotation;
            var mesh = GetComponent<MeshFilter>();
            if (mesh != null)
            {
                piece.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = GetComponent<MeshRenderer>()?.sharedMaterial;
            }
            piece.AddComponent<BoxCollider>().size = new Vector3(0.08f, 0.2f, 0.08f);
            var body = piece.AddComponent<Rigidbody>();
            body.drag = 1f;
            body.velocity = worldVelocity + slicePlaneWorld.normal * 0.5f;
            Destroy(piece, 30f);
        }
    }
}
