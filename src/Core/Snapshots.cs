using System;
using System.Collections.Generic;
using System.Numerics;

namespace BrutalistickMP.Core;

public delegate T Interpolator<T>(in T a, in T b, float t);

public enum BodyFrame : byte
{
    Head,
    Chest,
    Pelvis,
    LeftHand,
    RightHand,
    Feet,
}

public struct BonePose
{
    public Vector3 Position;
    public Quaternion Rotation;
    public bool Active;
}

/// <summary>
/// Remote players are sampled this many seconds behind their latest
/// snapshot, so there is always one on each side of the sampled time to
/// interpolate between even when one has not arrived yet.
/// </summary>
public class SnapshotBuffer<T>
{
    public float InterpolationDelay { get; set; } = 0.1f;
    /// <summary>How long since the last snapshot arrived, for extrapolation decisions.</summary>
    public float TimeSinceLastSnapshot { get; private set; } = float.MaxValue;

    private const int Capacity = 32;
    private readonly Interpolator<T> _lerp;
    private readonly List<(float time, T state)> _snapshots = new(Capacity);
    private double _playbackTime;
    private bool _started;

    public SnapshotBuffer(Interpolator<T> lerp)
    {
        _lerp = lerp;
    }

    public int Count => _snapshots.Count;

    public void Clear()
    {
        _snapshots.Clear();
        _started = false;
        TimeSinceLastSnapshot = float.MaxValue;
    }

    public void Add(float remoteTime, in T state)
    {
        if (_snapshots.Count > 0)
        {
            // Snapshots are kept sorted by remote time, oldest first.
            var newest = _snapshots[^1].time;

            // Far out of order means the remote clock jumped backwards, which
            // only happens across a host change: everything buffered now
            // belongs to a clock this peer no longer has.
            if (remoteTime < newest - 2f)
            {
                Clear();
            }
            // Everything over unreliable delivery arrives possibly late and
            // possibly more than once.
            else if (remoteTime <= newest)
            {
                return;
            }
        }

        _snapshots.Add((remoteTime, state));
        // Holds at most 32 snapshots, dropping the oldest.
        if (_snapshots.Count > Capacity) _snapshots.RemoveAt(0);
        TimeSinceLastSnapshot = 0f;
    }

    /// <summary>
    /// Samples the state at a time slightly behind the newest snapshot,
    /// slewing that sampled time toward where playback should be so
    /// interpolation speeds up or slows down rather than stuttering when a
    /// packet is late. Returns false until there is anything to sample.
    /// </summary>
    public bool TrySample(float deltaTime, out T state)
    {
        state = default!;
        if (_snapshots.Count == 0) return false;

        // Incremented only here, so it grows only while someone keeps sampling.
        TimeSinceLastSnapshot += deltaTime;
        var newest = _snapshots[^1].time;
        var target = newest - InterpolationDelay;

        if (!_started)
        {
            // The first sample starts exactly at the target, with no slew from zero.
            _playbackTime = target;
            _started = true;
        }
        else
        {
            _playbackTime += deltaTime;
            var error = target - _playbackTime;

            // More than half a second of error means a jump, not something to
            // fast-forward through.
            if (Math.Abs(error) > 0.5) _playbackTime = target;
            else _playbackTime += error * Math.Min(1.0, deltaTime * 2.0);
        }

        // Once the entire snapshot history is in the past, hold the newest one.
        if (_playbackTime >= _snapshots[^1].time)
        {
            state = _snapshots[^1].state;
            return true;
        }

        // Playback behind the oldest snapshot clamps to it rather than extrapolating backward.
        if (_playbackTime <= _snapshots[0].time)
        {
            state = _snapshots[0].state;
            return true;
        }

        // Scans from the newest end, where the playback time usually sits.
        for (int i = _snapshots.Count - 2; i >= 0; i--)
        {
            var (time, a) = _snapshots[i];
            if (time <= _playbackTime)
            {
                var (time2, b) = _snapshots[i + 1];
                // The earlier checks guarantee time2 > time, so t is in [0,1): playback 1.25
                // between 1.2 and 1.3 gives 0.5.
                var t = (float)((_playbackTime - time) / (time2 - time));
                state = _lerp(a, b, t);
                return true;
            }
        }

        state = _snapshots[^1].state;
        return true;
    }
}

/// <summary>
/// The snapshot buffer for player poses.
/// </summary>
public sealed class SnapshotBuffer : SnapshotBuffer<PoseData>
{
    public SnapshotBuffer() : base(PoseData.Lerp) { }
}

/// <summary>
/// Bone-wise blending of two bone sets. Sets of different length are not
/// blended; the newer one is taken as it is.
/// </summary>
public static class BonePoses
{
    public static BonePose[] Lerp(in BonePose[] a, in BonePose[] b, float t)
    {
        // Different lengths mean the bone layout changed, so the newer set is returned itself, not
        // a copy.
        if (a.Length != b.Length) return b;
        var result = new BonePose[a.Length];
        for (int i = 0; i < a.Length; i++)
        {
            result[i] = new BonePose
            {
                Position = Vector3.Lerp(a[i].Position, b[i].Position, t),
                Rotation = Quaternion.Slerp(a[i].Rotation, b[i].Rotation, t),
                Active = t < 0.5f ? a[i].Active : b[i].Active,
            };
        }
        return result;
    }
}
