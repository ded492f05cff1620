/*
 * Holds a shared static bullet force value and the enemy prefab kinds.
 */
using BrutalistickMP.Core;
using HarmonyLib;
using UnityEngine;

namespace BrutalistickMP
{
    static class BulletForce
    {
        public static float Current = 0f;
    }

    enum PrefabKind : byte
    {
        Ranged,
        Melee,
        Zombie,
        Dummy,
    }
}
