// Stand-in for the game's items and the VR interaction library it uses: things that can be
// grabbed, the hands that grab them, guns and their sounds, and the spawn gun with its catalog.
// Plain behaviour: a grabbed thing follows the hand, a gun fires a bullet, the spawn gun makes the
// catalog entry it is set to.
using System.Runtime.CompilerServices;
using Il2Cpp;
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Core
{
    using Il2CppHurricaneVR.Framework.Core.Grabbers;

    public class HVRGrabbable : MonoBehaviour
    {
        public HVRGrabberBase PrimaryGrabber { get; private set; }

        public bool IsBeingHeld => PrimaryGrabber != null;
        public bool IsHandGrabbed => PrimaryGrabber is HVRHandGrabber;
        /// <summary>Held by something that is not a hand: a holster or a socket.</summary>
        public bool IsSocketed => PrimaryGrabber != null && PrimaryGrabber is not HVRHandGrabber;
        public Rigidbody Rigidbody => GetComponent<Rigidbody>();

        public void ForceRelease()
        {
            if (PrimaryGrabber != null) PrimaryGrabber.ForceRelease();
        }

        /// <summary>The grabber calls this when it takes hold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InternalOnGrabbed(HVRGrabberBase grabber) => PrimaryGrabber = grabber;

        /// <summary>The grabber calls this when it lets go.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InternalOnReleased(HVRGrabberBase grabber)
        {
            if (PrimaryGrabber == grabber) PrimaryGrabber = null;
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    using Il2CppHurricaneVR.Framework.Core;

    /// <summary>Holds one grabbable at the place it was taken by, and carries it along.</summary>
    public class HVRGrabberBase : MonoBehaviour
    {
        private Vector3 _heldAt;
        private Quaternion _heldTurn;

        public HVRGrabbable GrabbedTarget { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGrab(HVRGrabbable grabbable, bool force = false)
        {
            if (grabbable == null || grabbable == GrabbedTarget) return false;
            // Forced, whatever is in the way lets go: this hand's own load, or another's hold.
            if ((GrabbedTarget != null || grabbable.IsBeingHeld) && !force) return false;
            ForceRelease();
            grabbable.ForceRelease();
            GrabbedTarget = grabbable;
            _heldAt = transform.InverseTransformPoint(grabbable.transform.position);
            _heldTurn = Quaternion.Inverse(transform.rotation) * grabbable.transform.rotation;
            grabbable.InternalOnGrabbed(this);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceRelease()
        {
            var held = GrabbedTarget;
            if (held == null) return;
            GrabbedTarget = null;
            held.InternalOnReleased(this);
        }

        private void Update()
        {
            if (GrabbedTarget == null) return;
            GrabbedTarget.transform.position = transform.TransformPoint(_heldAt);
            GrabbedTarget.transform.rotation = transform.rotation * _heldTurn;
        }
    }

    public sealed class HVRHandGrabber : HVRGrabberBase
    {
        public bool IsLeftHand;
    }
}

namespace Il2CppHurricaneVR.Framework.Weapons
{
    public sealed class HVRGunSounds : MonoBehaviour
    {
        public AudioSource source;
        public AudioClip fire;

        public void PlayGunFire()
        {
            if (source != null) source.PlayOneShot(fire);
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Weapons.Guns
{
    using Il2CppHurricaneVR.Framework.Weapons;

    public sealed class HVRGunBase : MonoBehaviour
    {
        public GameObject BulletPrefab;
        public float BulletSpeed = 80f;
        public Transform BulletOrigin;

        /// <summary>One bullet from the muzzle along <paramref name="direction"/>, with its sound.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBullet(Vector3 direction, int chamber)
        {
            var muzzle = BulletOrigin != null ? BulletOrigin : transform;
            var bullet = Instantiate(BulletPrefab, muzzle.position, Quaternion.LookRotation(direction));
            bullet.GetComponent<Rigidbody>().velocity = direction.normalized * BulletSpeed;
            GetComponentInChildren<HVRGunSounds>()?.PlayGunFire();
        }
    }
}

namespace Il2Cpp
{
    public sealed class SpawnableItemInfo : Il2CppSystem.Object
    {
        public enum SpawnableType { Weapon, Item, Enemy }

        public string spawnableName;
        public SpawnableType spawnableType;
        public GameObject itemPrefab;
        public bool isModded;
    }

    /// <summary>Makes the chosen catalog entry at the spot it points at.</summary>
    public sealed class SpawnGunManager : MonoBehaviour
    {
        /// <summary>Everything the spawn gun can make; filled when the game starts.</summary>
        public static Il2CppSystem.Collections.Generic.List<SpawnableItemInfo> spawnableItems;

        public SpawnableItemInfo currentSpawnableItem;
        public Vector3 spawnableTargetPos;
        public float currentRotation;
        public Il2CppSystem.Collections.Generic.List<GameObject> spawnedItems = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnItem()
        {
            var prefab = currentSpawnableItem?.itemPrefab;
            if (prefab == null) return;
            var made = Instantiate(prefab, spawnableTargetPos, Quaternion.Euler(0f, currentRotation, 0f));
            made.SetActive(true);
            spawnedItems.Add(made);
        }
    }
}
