using BrutalistickMP.Core;
using Il2CppHexabodyVR.PlayerController;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using N = System.Numerics;

namespace BrutalistickMP;

/// <summary>
/// What a friend looks like: the enabled mesh pieces of the local player's own body, copied once.
/// The head, chest, pelvis, hands and feet are kept as rigid parts. The arms and legs are read as
/// upper and lower limbs, whose ends come from each capsule's own long axis. The solver then places
/// every part from the pose received for a friend.
/// </summary>
internal sealed class BodyTemplate
{
    public sealed class Part
    {
        public string Name = "";
        public Mesh Mesh;
        public Material Material;
        public Vector3 Scale;
        public ShadowCastingMode Shadows;
        public int Index;    // into the solver's output
    }

    public readonly List<Part> Parts = [];
    public BodySolver Solver = null!;

    // Captured once from the player's own body; null until it exists.
    private static BodyTemplate? _current;
    private static float _nextTry;

    public static BodyTemplate? Current
    {
        get
        {
            // Retries at most once every 2 seconds of unscaled time; until the body exists, every
            // caller before then gets null without a new capture attempt.
            if (_current != null || Time.unscaledTime < _nextTry) return _current;
            _nextTry = Time.unscaledTime + 2f;
            // A throwing capture leaves _current null, so the next try comes after the same
            // 2-second wait.
            try { _current = Capture(); }
            catch (System.Exception ex) { MelonLogger.Warning("Couldn't copy the player body yet: " + ex.Message); }
            return _current;
        }
    }

    private static readonly string[] LimbNames = ["Shoulder_L", "Elbow_L", "Shoulder_R", "Elbow_R", "Hip_L", "Knee_L", "Hip_R", "Knee_R"];

    /// <summary>
    /// A point given in a limb piece's own frame, placed in the world by where that piece stands.
    /// </summary>
    private static N.Vector3 JointFromLocal(string part, N.Vector3 local, ref CaptureState state)
        => Pose(state.limbs[part]).Position + PoseMath.Rotate(Pose(state.limbs[part]).Rotation, local);

    /// <summary>
    /// Orders a limb piece's two ends by how near each lies to the other piece of the same limb.
    /// </summary>
    private static (N.Vector3 A, N.Vector3 B) LimbEnds(string part, string other, bool nearIsFarFromOther, ref CaptureState state)
    {
        var (off0, off1) = state.ends[part];
        var joint = Pose(state.limbs[other]).Position;
        bool zeroIsNear = N.Vector3.Distance(JointFromLocal(part, off0, ref state), joint)
                        < N.Vector3.Distance(JointFromLocal(part, off1, ref state), joint);
        // nearIsFarFromOther true puts the end farther from the other piece first, so for the
        // upper piece A lies away from the elbow or knee, at the shoulder or hip.
        return nearIsFarFromOther != zeroIsNear ? (off0, off1) : (off1, off0);
    }

    private struct CaptureState
    {
        public Dictionary<string, MeshRenderer> limbs;
        public Dictionary<string, (N.Vector3 A, N.Vector3 B)> ends;
    }

    private static BodyTemplate? Capture()
    {
        var state = new CaptureState();
        var player = PlayerRig.Player;
        if (player == null || !PlayerRig.TryCapture(out var pose)) return null;

        var root = player.transform.root;

        // Which body part a renderer belongs to: the limbs by their own names, the rest by name or
        // by the part of the rig they hang under.
        var rigid = new List<(MeshRenderer R, BodyFrame Part)>();
        state.limbs = new Dictionary<string, MeshRenderer>();
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (!r.enabled) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || r.sharedMaterial == null) continue;
            var t = r.transform;
            if (Under(t, "CameraRig")) continue;

            if (Array.IndexOf(LimbNames, t.name) >= 0) { state.limbs[t.name] = r; continue; }

            BodyFrame? frame = t.name.StartsWith("Foot_") ? BodyFrame.Feet
                : Under(t, "LeftHandModel") ? BodyFrame.LeftHand
                : Under(t, "RightHandModel") ? BodyFrame.RightHand
                : !Under(t, "PhysicalUpperbody") ? (BodyFrame?)null
                : Under(t, "Head") ? BodyFrame.Head
                : Under(t, "PlayerUpperChest") || t.name == "MiddleChest" ? BodyFrame.Chest
                : t.name == "PlayerPelvis" ? BodyFrame.Pelvis
                : (BodyFrame?)null;
            if (frame.HasValue) rigid.Add((r, frame.Value));
        }
        // All eight limb pieces must be found and at least ten rigid pieces, or the body is taken
        // as not ready and capture is tried again later.
        if (state.limbs.Count < LimbNames.Length || rigid.Count < 10) return null;

        state.ends = new Dictionary<string, (N.Vector3, N.Vector3)>();
        foreach (var (name, r) in state.limbs) state.ends[name] = LongAxisEnds(r);

        var template = new BodyTemplate();
        var local = new Dictionary<string, (N.Vector3 A, N.Vector3 B)>();
        foreach (var (limb, other) in new[] { ("Shoulder_L", "Elbow_L"), ("Shoulder_R", "Elbow_R"), ("Hip_L", "Knee_L"), ("Hip_R", "Knee_R") })
        {
            // The upper piece's A end is its far end, the shoulder or hip, and the lower piece's A
            // end is the one nearest the upper piece, the elbow or knee.
            local[limb] = LimbEnds(limb, other, true, ref state);
            local[other] = LimbEnds(other, limb, false, ref state);
        }
        // Hip width and shoulder span are the vectors between the two sides' upper joints, taken
        // from the captured pose.
        var width = JointFromLocal("Hip_R", local["Hip_R"].A, ref state) - JointFromLocal("Hip_L", local["Hip_L"].A, ref state);
        var span = JointFromLocal("Shoulder_R", local["Shoulder_R"].A, ref state) - JointFromLocal("Shoulder_L", local["Shoulder_L"].A, ref state);

        template.Solver = new BodySolver(pose, width, span);
        foreach (var (r, part) in rigid)
        {
            template.Add(r, template.Solver.AddRigid(part, Pose(r)));
        }
        foreach (var (limb, other, leg, side) in new[] { ("Shoulder_L", "Elbow_L", false, LimbSide.Left), ("Shoulder_R", "Elbow_R", false, LimbSide.Right),
                                                           ("Hip_L", "Knee_L", true, LimbSide.Left), ("Hip_R", "Knee_R", true, LimbSide.Right) })
        {
            var (i0, i1) = template.Solver.AddLimb(leg, side, Pose(state.limbs[limb]), local[limb].A, local[limb].B,
                                                          Pose(state.limbs[other]), local[other].A, local[other].B);
            template.Add(state.limbs[limb], i0);
            template.Add(state.limbs[other], i1);
        }
        MelonLogger.Msg($"Friends will be drawn with the game's player body ({template.Parts.Count} parts)");

        if (DevOptions.Probe) template.ReportFit(pose, rigid, state.limbs);
        // The renderers are held only for the probe report and are dropped so the template keeps
        // no reference to the live body.
        template._sources.Clear();
        return template;
    }

    private readonly List<MeshRenderer> _sources = [];

    private void Add(MeshRenderer r, int index)
    {
        Parts.Add(new Part
        {
            Name = r.name,
            Mesh = r.GetComponent<MeshFilter>().sharedMesh,
            Material = new Material(r.sharedMaterial),
            Scale = r.transform.lossyScale,
            Shadows = r.shadowCastingMode,
            Index = index,
        });
        _sources.Add(r);
    }

    private void ReportFit(in PoseData pose, List<(MeshRenderer R, BodyFrame Part)> rigid, Dictionary<string, MeshRenderer> limbs)
    {
        var solved = new PartPose[Solver.Count];
        Solver.Solve(pose, solved);
        float worst = 0f;
        for (int i = 0; i < Parts.Count; i++)
        {
            var p = Parts[i];
            var r = _sources[i];
            var sp = solved[p.Index];
            float moved = N.Vector3.Distance(sp.Position, MathUtil.ToN(r.transform.position));
            // Angle between two rotations from their quaternion dot: |dot| 1 gives 0°, and |dot|
            // 0.7071 gives about 90°. Abs treats q and -q as one rotation, and Min keeps rounding
            // from pushing Acos past 1.
            float turned = 2f * MathF.Acos(MathF.Min(1, MathF.Abs(N.Quaternion.Dot(sp.Rotation, MathUtil.ToN(r.transform.rotation))))) * 180f / MathF.PI;
            worst = Math.Max(worst, moved);
            // Limb pieces are always reported; rigid pieces only when more than 2 cm off.
            if (limbs.ContainsKey(p.Name) || moved > 0.02f)
                MelonLogger.Msg($"[probe] body part {p.Name}: solved {moved * 100:F1} cm / {turned:F0}° from where it really is");
        }
        MelonLogger.Msg($"[probe] body fit: worst part {worst * 100:F1} cm off; scale of parts e.g. {Parts[0].Scale}");
        _sources.Clear();
    }

    /// <summary>
    /// The two ends of a limb piece along the longest axis of its mesh bounds.
    /// </summary>
    private static (N.Vector3 A, N.Vector3 B) LongAxisEnds(MeshRenderer r)
    {
        var b = r.GetComponent<MeshFilter>().sharedMesh.bounds;
        var s = MathUtil.ToN(r.transform.lossyScale);
        // Bounds are in mesh space, so scaling by lossyScale gives the ends in the piece's own
        // frame at world size, as JointFromLocal expects.
        var center = MathUtil.ToN(b.center) * s;
        var half = N.Vector3.Abs(MathUtil.ToN(b.extents) * s);
        // The axis with the largest half-extent is taken, with ties going to X, then Y. A capsule
        // 0.05 by 0.2 by 0.05 gives ends at center ∓ (0, 0.2, 0).
        var dir = half.X >= half.Y && half.X >= half.Z ? new N.Vector3(half.X, 0, 0)
                : half.Y >= half.Z ? new N.Vector3(0, half.Y, 0) : new N.Vector3(0, 0, half.Z);
        return (center - dir, center + dir);
    }

    private static PartPose Pose(Component c) => new(MathUtil.ToN(c.transform.position), MathUtil.ToN(c.transform.rotation));

    private static bool Under(Transform t, string name)
    {
        // Matches the piece itself as well as any ancestor.
        for (var p = t; p != null; p = p.parent) if (p.name == name) return true;
        return false;
    }
}

/// <summary>
/// One friend, drawn like the local player: a GameObject per body part parented under a root,
/// with the game's own meshes and materials.
/// </summary>
internal sealed class RemoteBody
{
    private readonly BodyTemplate _template;
    private readonly Transform[] _parts;
    private readonly PartPose[] _poses;
    private readonly GameObject _root;

    public RemoteBody(BodyTemplate template, Transform parent, ulong owner)
    {
        _template = template;
        _root = new GameObject("Body");
        _root.transform.SetParent(parent, false);
        _parts = new Transform[template.Parts.Count];
        // _poses is sized by the solver's outputs, which can differ from the number of parts; each
        // part reads its slot through Index.
        _poses = new PartPose[template.Solver.Count];

        for (int i = 0; i < template.Parts.Count; i++)
        {
            var part = template.Parts[i];
            var go = new GameObject(part.Name);
            go.transform.SetParent(_root.transform, false);
            // Parts hang under a root with no scale of their own, so the captured lossyScale is
            // set as the local scale to keep the same world size.
            go.transform.localScale = part.Scale;
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = part.Material;
            renderer.shadowCastingMode = part.Shadows;

            // Shadow-only pieces get no hitbox.
            if (!part.Name.Contains("Shadows"))
                PvpSync.AddHitbox(go, part.Mesh, owner);

            _parts[i] = go.transform;
        }
    }

    public void Apply(in PoseData pose)
    {
        // The solver writes world poses, so they are set as world position and rotation, whatever
        // the parent transform is.
        _template.Solver.Solve(pose, _poses);
        for (int i = 0; i < _parts.Length; i++)
        {
            var p = _poses[_template.Parts[i].Index];
            _parts[i].position = MathUtil.ToU(p.Position);
            _parts[i].rotation = MathUtil.ToU(p.Rotation);
        }
    }
}
