/*
 * Tests the binary wire format of the core library. Most message types are written with a
 * PacketWriter, read back with a PacketReader and written again, and the two byte runs must match
 * with nothing left unread. Further tests fix the exact string encoding, the 7-byte packed
 * quaternion and its precision, the compressed enemy bones and their size formula, and the
 * header's magic and version byte.
 */
using System.Numerics;
using BrutalistickMP.Core;
using Xunit;

namespace BrutalistickMP.Tests;

public class WireFormatTests
{
    /// <summary>
    /// Func cannot declare a ref parameter, so this delegate type lets the static Read methods,
    /// which take the reader by ref, be passed as method groups.
    /// </summary>
    private delegate T Reader<T>(ref PacketReader r);

    /// <summary>
    /// Writes, reads back and writes again: the same bytes twice, every byte read, means the
    /// reader takes the fields in the writer's order.
    /// </summary>
    private static T RoundTrip<T>(Action<PacketWriter> write, Reader<T> read, Action<T, PacketWriter> writeBack)
    {
        var first = new PacketWriter(8);
        write(first);
        // Buffer can be longer than what was written, so only the first Length bytes are the
        // message; copying them gives a fixed snapshot for both the reader and the final
        // comparison.
        var bytes = first.Buffer.AsSpan(0, first.Length).ToArray();
        var r = new PacketReader(bytes);
        var msg = read(ref r);
        // Zero remaining shows the reader took exactly the bytes the writer produced; a field the
        // reader skips would leave bytes over here.
        Assert.Equal(0, r.Remaining);
        var second = new PacketWriter();
        writeBack(msg, second);
        // Comparing bytes instead of fields catches any field that is read but then lost or
        // changed before it is written again.
        Assert.Equal(bytes, second.Buffer.AsSpan(0, second.Length).ToArray());
        return msg;
    }

    /// <summary>
    /// Each component differs, so swapped axes show up, and all three values are exact in float;
    /// V(1) is (1, 1.5, -1).
    /// </summary>
    private static Vector3 V(float x) => new(x, x + 0.5f, x - 2f);

    [Fact]
    public void EveryMessage_ReadsBackWhatWasWritten()
    {
        // "Zoë" has a two-byte UTF-8 character, so a reader that counted characters instead of
        // bytes would fail here.
        var hello = new HelloMsg { Role = Role.Host, Name = "Zoë", PlayerCount = 2, MaxPlayers = 8 };
        Assert.Equal("Zoë", RoundTrip(hello.Write, HelloMsg.Read, (m, w) => m.Write(w)).Name);

        var accept = new JoinAcceptMsg { Players = [new(5, "A"), new(6, "B")], HostScene = "Farmland" };
        Assert.Equal(accept.Players, RoundTrip(accept.Write, JoinAcceptMsg.Read, (m, w) => m.Write(w)).Players);

        // A negative SceneHash checks that signed values survive.
        var pose = new PoseMsg { Owner = 9, Sequence = 3, Time = 1.25f, SceneHash = -4, Pose = new PoseData
        {
            HeadPos = V(1), LeftHandPos = V(2), RightHandPos = V(3), ChestPos = V(4), PelvisPos = V(5), FeetPos = V(6),
            HeadRot = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f), LeftHandRot = Quaternion.Identity,
            RightHandRot = new Quaternion(0, 1, 0, 0), ChestRot = new Quaternion(0.5f, 0.5f, 0.5f, 0.5f),
            PelvisRot = new Quaternion(0, 0, 0.7f, 0.7f),
        } };
        // FeetPos is checked because it is the last position in the pose, so a shift anywhere
        // earlier would change it.
        Assert.Equal(V(6), RoundTrip(pose.Write, PoseMsg.Read, (m, w) => m.Write(w)).Pose.FeetPos);

        var mission = new MissionInfo { SceneName = "Farmland", WaveLength = 6, BreachEnemyCount = 2, EnemyType = 3, WaveType = 1,
            WaveReward = 50, WaveDifficulty = 4, ItemsToUnlock = ["a", "b"], OptionalObjective = "x", OptionalObjectiveCount = 7, OptionalObjectiveReward = 8 };
        Assert.Equal(["a", "b"], RoundTrip(mission.Write, MissionInfo.Read, (m, w) => m.Write(w)).ItemsToUnlock);

        // A negative Seed and nested bone paths check signed integers and strings with separators.
        var spawn = new EnemySpawnMsg { NetId = 4, Template = EnemyTemplate.Prefab, EnemNum = 2, Seed = -77, PrefabKind = 1,
            PrefabIndex = 3, ScenePath = "Handgun", LookHash = 12345, Bones = ["Hips", "Hips/Spine"] };
        Assert.Equal(spawn.Bones, RoundTrip(spawn.Write, EnemySpawnMsg.Read, (m, w) => m.Write(w)).Bones);

        // Two flags are combined to show the flags field keeps more than one bit.
        var items = new ItemStatesMsg { Owner = 1002, Time = 3f, Items = [new ItemState { Id = 11, Flags = ItemFlags.Held | ItemFlags.Resting, Position = V(1), Rotation = Quaternion.Identity }] };
        RoundTrip(items.Write, ItemStatesMsg.Read, (m, w) => m.Write(w));
        var itemSpawn = new ItemSpawnMsg { Id = 11, Owner = 1002, SceneHash = 5, Template = ItemTemplate.Catalog, Key = "9mmPistol", Position = V(2), Rotation = Quaternion.Identity };
        RoundTrip(itemSpawn.Write, ItemSpawnMsg.Read, (m, w) => m.Write(w));

        // The remaining messages are checked only by RoundTrip's byte and remainder assertions.
        RoundTrip(new WaveStateMsg { Kills = 1, BallisticKills = 2, HeadshotKills = 3, MeleeKills = 4, DecapitationKills = 5, DismemberKills = 6, AllBreachEnemiesKilled = true }.Write, WaveStateMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemyDamageMsg { NetId = 1, BridgePath = "a/b", DamageType = 2, Amount = 3, ConsciousnessAmount = 4, Region = "head", ThroatSlit = true }.Write, EnemyDamageMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemyBulletMsg { NetId = 1, BridgePath = "a", Event = BulletEvent.Exit, Damage = 2, Caliber = "9mm", LocalPosition = V(1), LocalDirection = V(2), LocalNormal = V(3), Gore = 4, Force = 5 }.Write, EnemyBulletMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemyImpulseMsg { NetId = 1, BonePath = "a", LocalPoint = V(1), Impulse = V(2) }.Write, EnemyImpulseMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemyShotMsg { NetId = 1, Position = V(1), Rotation = new Quaternion(1, 2, 3, 4), Velocity = V(2) }.Write, EnemyShotMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new PlayerHitMsg { Kind = PlayerHitKind.ZombieBite, Damage = 2, Point = V(1), Force = V(2) }.Write, PlayerHitMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemyDiedMsg { NetId = 3, Cause = 4 }.Write, EnemyDiedMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new ItemOwnerMsg { Id = 3, Owner = 4 }.Write, ItemOwnerMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new PlayerShotMsg { Shooter = 1, ItemId = 2, Origin = V(1), Direction = V(2), Speed = 3 }.Write, PlayerShotMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new PvpHitMsg { Attacker = 1, Target = 2, Kind = PvpHitKind.Melee, Damage = 3, Point = V(1), Normal = V(2) }.Write, PvpHitMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemySliceMsg { NetId = 1, PartPath = "a", LocalPlaneNormal = V(1), LocalPlanePoint = V(2), LocalHitPoint = V(3), WorldVelocity = V(4), ConnectedPath = "b", ReEnableCollisionDistance = 5 }.Write, EnemySliceMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemyGrabMsg { NetId = 1, PartPath = "a", LeftHand = true, Grabbing = false, LocalAnchor = V(1), ControllerOffset = V(2) }.Write, EnemyGrabMsg.Read, (m, w) => m.Write(w));
        RoundTrip(new EnemySpawnRequestMsg { Prefab = "Handgun", Position = V(1), Yaw = 90 }.Write, EnemySpawnRequestMsg.Read, (m, w) => m.Write(w));
    }

    [Fact]
    public void Strings_AreUtf8BehindALength_AndNullIsEmpty()
    {
        var w = new PacketWriter();
        w.WriteString(null);
        w.WriteString("é");
        // Null is written as a zero length, the same as an empty string; "é" is the two UTF-8
        // bytes C3 A9 behind a two-byte length, low byte first (2, 0).
        Assert.Equal(new byte[] { 0, 0, 2, 0, 0xC3, 0xA9 }, w.Buffer.AsSpan(0, w.Length).ToArray());

        // Cutting off the last byte leaves the second string declaring 2 bytes when only 1
        // remains.
        var r = new PacketReader(w.Buffer.AsSpan(0, w.Length - 1));
        Assert.Equal("", r.ReadString());
        // The short read must raise ProtocolException and not return a partial string.
        try { r.ReadString(); Assert.Fail("read past the end"); }
        catch (ProtocolException) { }
    }

    [Fact]
    public void PackedQuaternions_ComeBackWithinTheirResolution()
    {
        // A fixed seed makes the 500 random rotations the same on every run.
        var random = new Random(3);
        for (int i = 0; i < 500; i++)
        {
            var q = Quaternion.Normalize(new Quaternion(
                random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1));
            var w = new PacketWriter();
            QuaternionPacking.Write(w, q);
            // Every packed quaternion must take exactly 7 bytes.
            Assert.Equal(7, w.Length);
            var r = new PacketReader(w.Buffer.AsSpan(0, w.Length));
            var back = QuaternionPacking.Read(ref r);
            // q and -q are one rotation.
            Assert.True(MathF.Abs(Quaternion.Dot(q, back)) > 0.99999f, $"{q} came back as {back}");
        }

        // By the failure message, the first byte names the dropped axis. A quaternion has four
        // components, indexes 0 to 3, so 4 must be rejected.
        var bad = new PacketReader(new byte[] { 4, 0, 0, 0, 0, 0, 0 });
        try { QuaternionPacking.Read(ref bad); Assert.Fail("dropped axis 4 accepted"); }
        catch (ProtocolException) { }
    }

    [Fact]
    public void EnemyBones_ComeBackWithinAMillimetre_AndSizeOfIsWhatIsWritten()
    {
        var bones = new BonePose[11];
        // Bones 0, 3, 6 and 9 are inactive (i % 3 == 0), so both flag values travel.
        for (int i = 0; i < bones.Length; i++)
            bones[i] = new BonePose { Position = new Vector3(10f + i * 0.1234f, 1f - i * 0.0567f, -3f), Rotation = Quaternion.CreateFromYawPitchRoll(i, 0.2f, 0), Active = i % 3 != 0 };
        // Offsets past MaxOffset are clamped to it.
        bones[10].Position = bones[0].Position + new Vector3(40f, 0, 0);
        var msg = new EnemyStatesMsg { Time = 2f, Enemies = [new EnemyState { NetId = 5, Flags = EnemyFlags.Dead, Bones = bones }] };

        var w = new PacketWriter();
        msg.Write(w);
        // The total must be SizeOf for the one enemy plus 5 more bytes, so SizeOf has to agree
        // with what Write emits byte for byte.
        Assert.Equal(5 + EnemyStatesMsg.SizeOf(msg.Enemies[0]), w.Length);
        var r = new PacketReader(w.Buffer.AsSpan(0, w.Length));
        var back = EnemyStatesMsg.Read(ref r).Enemies.Single();

        Assert.Equal(EnemyFlags.Dead, back.Flags);
        // Only the first ten bones are compared exactly; bone 10 was pushed out of range on
        // purpose.
        for (int i = 0; i < 10; i++)
        {
            Assert.True(Vector3.Distance(bones[i].Position, back.Bones[i].Position) < 0.001f);
            Assert.True(MathF.Abs(Quaternion.Dot(bones[i].Rotation, back.Bones[i].Rotation)) > 0.99999f);
            Assert.Equal(bones[i].Active, back.Bones[i].Active);
        }
        // Bone 10 was 40 units from bone 0 along X only, so after clamping its X must come back as
        // bone 0's X plus MaxOffset, to three decimals.
        Assert.Equal(bones[0].Position.X + EnemyStatesMsg.MaxOffset, back.Bones[10].Position.X, 3);
    }

    [Fact]
    public void Header_NeedsTheMagic_AndLeavesTheVersionToTheCaller()
    {
        var w = new PacketWriter();
        w.WriteByte(9);
        // The writer holds exactly HeaderSize bytes even after the stray byte, so WriteHeader
        // starts the packet over instead of appending to it.
        Protocol.WriteHeader(w, MsgType.Pose);
        Assert.Equal(Protocol.HeaderSize, w.Length);
        // Byte 2 holds the version. Setting it to 1 shows TryReadHeader reports whatever version
        // it finds without rejecting it.
        w.Buffer[2] = 1;
        Assert.True(Protocol.TryReadHeader(w.Buffer.AsSpan(0, 4), out var version, out var type));
        Assert.Equal((1, MsgType.Pose), (version, type));
        // Byte 0 is part of the magic. Changing it makes TryReadHeader return false instead of
        // throwing.
        w.Buffer[0] = (byte)'X';
        Assert.False(Protocol.TryReadHeader(w.Buffer.AsSpan(0, 4), out _, out _));
    }
}
