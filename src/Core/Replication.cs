/*
 * Enumerations and a state struct describing replicated items, enemies, bullet events, limbs and
 * hits, as plain values that can be written to packets.
 */
using System;
using System.Numerics;

namespace BrutalistickMP.Core
{
    public enum ItemTemplate : byte
    {
        Catalog = 1,
        ScenePath = 2,
    }

    public enum EnemyTemplate : byte
    {
        Spawner = 1,
        Scene = 2,
        Prefab = 3,
    }

    public enum BulletEvent : byte
    {
        Hit,
        Exit,
    }

    [Flags]
    public enum EnemyFlags : byte
    {
        None = 0,
        Dead = 1,
    }

    /// <summary>
    /// These flags combine, so an item that is both held and resting carries 3.
    /// </summary>
    [Flags]
    public enum ItemFlags : byte
    {
        None = 0,
        Held = 1,
        Resting = 2,
    }

    public struct ItemState
    {
        public uint Id;
        public ItemFlags Flags;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public enum LimbSide : sbyte
    {
        /// <summary>
        /// The signed underlying type is what lets Left be -1.
        /// </summary>
        Left = -1,
        Right = 1,
    }

    public enum PlayerHitKind : byte
    {
        Melee,
        ZombieHit,
        ZombieBite,
    }

    public enum PvpHitKind : byte
    {
        Bullet,
        Melee,
    }
}
