// Stand-in for the game: the player's rig, its health, and the bridges through which anything
// that hits the player's body hurts them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>The local player's body parts, for anything that needs to find the player.</summary>
    public sealed class PlayerStaticReferences : MonoBehaviour
    {
        public static GameObject playerHexaPelvisStatic, playerUpperChestStatic, playerHeadStatic;

        public GameObject pelvis, upperChest, head;

        private void Start()
        {
            playerHexaPelvisStatic = pelvis;
            playerUpperChestStatic = upperChest;
            playerHeadStatic = head;
        }
    }

    /// <summary>The player's health, shown on the wrist; at zero the player dies and comes back a few seconds later.</summary>
    public sealed class PlayerHealthManager : MonoBehaviour
    {
        public float startHealth = 100f;
        public float health = 100f;
        public bool hasPlayerDied;
        public TextMesh display;
        private float _respawnAt;

        private void Update()
        {
            if (hasPlayerDied && Time.time >= _respawnAt)
            {
                hasPlayerDied = false;
                health = startHealth;
            }
            if (display != null) display.text = hasPlayerDied ? "Health 0 (dead)" : $"Health {MathF.Ceiling(health)}";
        }

        public void TakeDamage(float damage)
        {
            if (hasPlayerDied || damage <= 0f) return;
            health = MathF.Max(0f, health - damage);
            if (health > 0f) return;
            hasPlayerDied = true;
            _respawnAt = Time.time + 5f;
        }

        public void HitByBullet(Vector3 hitPoint, Vector3 hitDirection, float damage) => TakeDamage(damage);

        /// <summary>A blow on one of the body's bridges: harder and on a weaker part hurts more.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitDetected(PlayerDamageBridge dmgBridge, Collision collision)
            => TakeDamage(collision.relativeVelocity.magnitude * 2f * dmgBridge.dmgMultiplier);
    }

    /// <summary>One part of the player's body that can be hit.</summary>
    public sealed class PlayerDamageBridge : MonoBehaviour
    {
        public PlayerHealthManager healthManager;
        public float dmgMultiplier = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitByBullet(float damage, Vector3 hitPoint, Vector3 hitDirection)
            => healthManager?.HitByBullet(hitPoint, hitDirection, damage * dmgMultiplier);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitByZombie(Vector3 hitPoint, float damage, Transform zombiePelvis, float hitForce)
            => healthManager?.TakeDamage(damage * dmgMultiplier);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BittenByZombie(float damage) => healthManager?.TakeDamage(damage);

        private void OnCollisionEnter(Collision collision)
        {
            if (healthManager != null) healthManager.HitDetected(this, collision);
        }
    }
}

namespace Il2CppHexabodyVR.PlayerController
{
    /// <summary>The player's physics rig: head camera, controllers, hands, body and locomotion ball.</summary>
    public sealed class HexaBodyPlayer4 : MonoBehaviour
    {
        public Transform Camera;
        public Transform LeftController, RightController;
        public Rigidbody LeftHandRigidBody, RightHandRigidBody;
        public Transform Chest;
        public Rigidbody Pelvis;
        public Rigidbody LocoBall;
        public SphereCollider LocoCollider;
    }
}
