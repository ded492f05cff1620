/*
 * Requests an enemy of the named prefab at a position and yaw. Read takes the prefab, the position
 * and the yaw in Write's order.
 */
using System.Numerics;

namespace BrutalistickMP.Core;

public struct EnemySpawnRequestMsg
{
    public string Prefab;
    public Vector3 Position;
    public float Yaw;

    public void Write(PacketWriter w)
    {
        w.WriteString(Prefab); w.WriteVector3(Position); w.WriteFloat(Yaw);
    }
    public static EnemySpawnRequestMsg Read(ref PacketReader r) => new()
    { Prefab = r.ReadString(), Position = r.ReadVector3(), Yaw = r.ReadFloat() };
}
