/*
 * Carries mission settings. Write emits the scene name and six ints, then the unlock list as a
 * ushort count followed by each string, then the optional objective and its two ints. Read
 * consumes exactly that sequence.
 */
using System;

namespace BrutalistickMP.Core;

/// The shared part of a mission: counts, rewards and the scene.
public sealed class MissionInfo
{
    /// <summary>
    /// The initializers keep the strings and the array non-null on a new instance, so Write works
    /// before they are set.
    /// </summary>
    public string SceneName = "";
    public int WaveLength;
    public int BreachEnemyCount;
    public int EnemyType;
    public int WaveType;
    public int WaveReward;
    public int WaveDifficulty;
    public string[] ItemsToUnlock = Array.Empty<string>();
    public string OptionalObjective = "";
    public int OptionalObjectiveCount;
    public int OptionalObjectiveReward;

    public void Write(PacketWriter w)
    {
        w.WriteString(SceneName);
        w.WriteInt(WaveLength);
        w.WriteInt(BreachEnemyCount);
        w.WriteInt(EnemyType);
        w.WriteInt(WaveType);
        w.WriteInt(WaveReward);
        w.WriteInt(WaveDifficulty);
        // The count is a ushort, so the list can round-trip at most 65535 names.
        w.WriteUShort((ushort)ItemsToUnlock.Length);
        foreach (var s in ItemsToUnlock) w.WriteString(s);
        w.WriteString(OptionalObjective);
        w.WriteInt(OptionalObjectiveCount);
        w.WriteInt(OptionalObjectiveReward);
    }

    public static MissionInfo Read(ref PacketReader r)
    {
        var m = new MissionInfo
        {
            SceneName = r.ReadString(),
            WaveLength = r.ReadInt(),
            BreachEnemyCount = r.ReadInt(),
            EnemyType = r.ReadInt(),
            WaveType = r.ReadInt(),
            WaveReward = r.ReadInt(),
            WaveDifficulty = r.ReadInt(),
        };
        // The array is sized from the count before any string is read, and a count of 0 yields an
        // empty array.
        var items = new string[r.ReadUShort()];
        for (int i = 0; i < items.Length; i++) items[i] = r.ReadString();
        m.ItemsToUnlock = items;
        m.OptionalObjective = r.ReadString();
        m.OptionalObjectiveCount = r.ReadInt();
        m.OptionalObjectiveReward = r.ReadInt();
        return m;
    }
}
