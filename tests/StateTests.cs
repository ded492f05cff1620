/*
 * Checks SnapshotBuffer's timed playback using a plain float lerp, and ItemOwnership's record of
 * which player owns each item id. The buffer cases cover blending between snapshots, holding past
 * the newest and clamping before the oldest. They also cover gradual slewing, dropped late or
 * repeated times, a reset when time jumps back, and a cap on size. The ownership cases cover
 * duplicate adds, reassigning a leaver's items, and changing one item's owner.
 */
using BrutalistickMP.Core;
using Xunit;

namespace BrutalistickMP.Tests;

public class StateTests
{
    private static SnapshotBuffer<float> Buffer(float delay, params float[] times)
    {
        var buffer = new SnapshotBuffer<float>((in float a, in float b, float t) => a + (b - a) * t) { InterpolationDelay = delay };
        // The value of each snapshot is ten times its time, so a sample tells where playback is.
        foreach (var time in times) buffer.Add(time, time * 10f);
        return buffer;
    }

    [Fact]
    public void Snapshots_AreBlendedBetween_HeldPastTheNewest_AndClampedBeforeTheOldest()
    {
        // An empty buffer gives no sample.
        Assert.False(Buffer(0.1f).TrySample(0.02f, out _));

        Assert.True(Buffer(0.05f, 1.0f, 1.1f, 1.2f, 1.3f).TrySample(0.02f, out var between));
        // Playback targets the newest time minus the delay, 1.3 - 0.05 = 1.25, which is 12.5.
        Assert.Equal(12.5f, between, 3);

        // A negative delay aims past the newest snapshot, so the value holds at 1.1, which is 11.
        Assert.True(Buffer(-0.5f, 1.0f, 1.1f).TrySample(0.02f, out var past));
        Assert.Equal(11f, past);

        var before = Buffer(0.5f, 1.0f, 1.1f);
        Assert.True(before.TrySample(0.02f, out var oldest));
        // A 0.5 s delay aims before the oldest snapshot, so it clamps to 1.0, which is 10.
        Assert.Equal(10f, oldest);

        // Playback slews toward the target rather than jumping to it.
        var slewing = Buffer(0.1f, 1.0f, 1.1f, 1.2f, 1.3f);
        slewing.TrySample(0.02f, out _);
        slewing.Add(1.4f, 14f);
        slewing.TrySample(0.05f, out var slewed);
        // The first sample sat near 12. With 1.4 added the target becomes 1.4 - 0.1 = 1.3, which
        // is 13, and the next sample must land strictly between them.
        Assert.InRange(slewed, 12.05f, 12.99f);
    }

    [Fact]
    public void Snapshots_DropLateAndRepeatedOnes_AndStartOverWhenTheClockJumpsBack()
    {
        var buffer = Buffer(0.1f, 5.0f, 5.1f);
        // A time older than the newest (5.05) and a repeat of it (5.1) are both ignored.
        buffer.Add(5.05f, 99f);
        buffer.Add(5.1f, 99f);
        Assert.Equal(2, buffer.Count);

        // A time far behind the newest clears the buffer and starts over from this snapshot.
        buffer.Add(1.0f, 10f);
        Assert.Equal(1, buffer.Count);
        Assert.True(buffer.TrySample(0.02f, out var value));
        Assert.Equal(10f, value);

        for (int i = 0; i < 40; i++) buffer.Add(2f + i, i);
        // After 40 more adds only 32 remain, so the buffer keeps at most 32.
        Assert.Equal(32, buffer.Count);
    }

    [Fact]
    public void Ownership_ReassignsOnlyTheLeaversItems_AndNeverAddsTwice()
    {
        var owners = new ItemOwnership();
        Assert.True(owners.Add(1, 1002));
        Assert.True(owners.Add(2, 1003));
        Assert.True(owners.Add(3, 1002));
        // A second Add for item 1 fails, and 1002 stays its owner, as the reassignment below
        // shows.
        Assert.False(owners.Add(1, 1003));

        // Reassign returns the ids it moved: only those held by 1002.
        Assert.Equal(new uint[] { 1, 3 }, owners.Reassign(1002, 1001).OrderBy(id => id));
        Assert.Equal(1001ul, owners.Owners[1]);
        Assert.Equal(1003ul, owners.Owners[2]);

        Assert.Equal(1003ul, owners.SetOwner(2, 1001));
        // SetOwner returns the previous owner, or null for an unknown id, and it does not create
        // that id.
        Assert.Null(owners.SetOwner(9, 1001));
        Assert.False(owners.TryGetOwner(9, out _));
    }
}
