using System.Numerics;
using Il2Cpp;
using Il2CppHexabodyVR.PlayerController;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace BrutalistickMP;

/// <summary>
/// Reads the local player's real rig through HexaBodyPlayer4. Where a part is missing we fall back to
/// PlayerStaticReferences (and the main camera for the head), and estimate the rest from the head pose
/// instead of sending nothing.
/// </summary>
internal static class PlayerRig
{
    private static HexaBodyPlayer4 _player;
    private static float _nextSearch;
    private static string _lastReport = "";

    /// <summary>
    /// A cached player that was destroyed reads as null.
    /// </summary>
    public static HexaBodyPlayer4 Player { get { return IsAlive(_player) ? _player : null; } }

    /// <summary>The player's head transform (the camera).</summary>
    public static Transform Head { get { Find(); return HeadTransform(); } }

    /// <summary>The given hand's controller transform, or its rigidbody's transform.</summary>
    public static Transform Controller(bool left)
    {
        var p = Find();
        var t = p == null ? null : (left ? p.LeftController : p.RightController);
        if (IsAlive(t)) return t;
        var rb = p == null ? null : (left ? p.LeftHandRigidBody : p.RightHandRigidBody);
        return IsAlive(rb) ? rb.transform : null;
    }

    /// <summary>Cached components point at the previous scene after a load.</summary>
    public static void Reset()
    {
        // The next Find searches immediately instead of waiting out the cooldown.
        _player = null;
        _nextSearch = 0;
        _lastReport = "";
    }

    /// <summary>
    /// Fails only when no head can be found; every other part is estimated from the head when
    /// missing.
    /// </summary>
    public static bool TryCapture(out Core.PoseData pose)
    {
        pose = default;
        var player = Find();
        var head = HeadTransform();
        if (head == null) { Report("no player camera found in this scene"); return false; }

        var headPos = head.position.ToN();
        var headRot = head.rotation.ToN();
        var forward = Core.PoseMath.FlatForward(headRot);
        // shoulders: perpendicular to the horizontal look direction
        var right = Core.PoseMath.Rotate(Core.PoseMath.LookRotation(forward, Vector3.UnitY), Vector3.UnitX);

        var missing = new List<string>();
        pose.HeadPos = headPos;
        pose.HeadRot = headRot;
        // each part read on its own, falling back to PlayerStaticReferences where there is one
        var left = Part(player?.LeftHandRigidBody?.transform, player?.LeftController, "left hand", missing);
        var rightHand = Part(player?.RightHandRigidBody?.transform, player?.RightController, "right hand", missing);
        var chest = Part(player?.Chest, StaticTransform(PlayerStaticReferences.playerUpperChestStatic), "chest", missing);
        var pelvis = Part(player?.Pelvis?.transform, StaticTransform(PlayerStaticReferences.playerHexaPelvisStatic), "pelvis", missing);

        var bodyRot = Core.PoseMath.LookRotation(forward, Vector3.UnitY);
        // Estimate: 0.35 m ahead, 0.25 m to the side and 0.45 m below the head.
        Set(left, headPos + forward * 0.35f - right * 0.25f - Vector3.UnitY * 0.45f, bodyRot, out pose.LeftHandPos, out pose.LeftHandRot);
        Set(rightHand, headPos + forward * 0.35f + right * 0.25f - Vector3.UnitY * 0.45f, bodyRot, out pose.RightHandPos, out pose.RightHandRot);
        Set(chest, headPos - Vector3.UnitY * 0.35f, bodyRot, out pose.ChestPos, out pose.ChestRot);
        Set(pelvis, headPos - Vector3.UnitY * 0.75f, bodyRot, out pose.PelvisPos, out pose.PelvisRot);

        // feet: the locomotion ball is the real contact sphere; take its bottom
        var ball = player?.LocoBall;
        if (IsAlive(ball))
        {
            var feet = ball.position;
            var coll = player.LocoCollider;
            // Subtracts the scaled radius to reach the ball's lowest point.
            if (IsAlive(coll)) feet.y -= coll.radius * ball.transform.lossyScale.y;
            pose.FeetPos = feet.ToN();
        }
        else
        {
            missing.Add("feet");
            // With no ball, feet are put 0.9 m under the pelvis, real or estimated.
            pose.FeetPos = pose.PelvisPos - Vector3.UnitY * 0.9f;
        }

        // Report logs only on change, so this runs every capture without flooding the log.
        Report(player == null
            ? "no HexaBody player, using camera '" + head.name + "' (estimating the rest)"
            : missing.Count == 0 ? "full HexaBody rig" : "HexaBody rig, estimating: " + string.Join(", ", missing));
        return true;
    }

    private static Transform HeadTransform()
    {
        var p = Player;
        // Order: the player's camera, then the static head, then the main camera.
        if (p != null && IsAlive(p.Camera)) return p.Camera;
        var head = StaticTransform(PlayerStaticReferences.playerHeadStatic);
        if (head != null) return head;
        var cam = Camera.main;
        return IsAlive(cam) ? cam.transform : null;
    }

    private static Transform Part(Transform primary, Transform fallback, string name, List<string> missing)
    {
        if (IsAlive(primary)) return primary;
        if (IsAlive(fallback)) return fallback;
        missing.Add(name);
        return null;
    }

    private static void Set(Transform t, Vector3 fallbackPos, Quaternion fallbackRot,
                            out Vector3 pos, out Quaternion rot)
    {
        if (t != null) { pos = t.position.ToN(); rot = t.rotation.ToN(); }
        else { pos = fallbackPos; rot = fallbackRot; }
    }

    // ---- resolution --------------------------------------------------------

    private static Transform StaticTransform(GameObject go)
        => IsAlive(go) ? go.transform : null;

    private static HexaBodyPlayer4 Find()
    {
        if (IsAlive(_player)) return _player;
        _player = null;
        // A failed search is retried at most once a second.
        if (Time.unscaledTime < _nextSearch) return null;
        _nextSearch = Time.unscaledTime + 1f;

        // there can be several; prefer the one active in the scene
        HexaBodyPlayer4 inactive = null;
        foreach (var p in Object.FindObjectsOfType<HexaBodyPlayer4>(true))
        {
            if (!IsAlive(p)) continue;
            if (p.gameObject.activeInHierarchy) { _player = p; break; }
            inactive ??= p;
        }
        // An inactive player is used only when no active one exists.
        _player ??= inactive;    // nothing active (a menu, a loading scene): keep any one around
        return _player;
    }

    private static void Report(string what)
    {
        if (what == _lastReport) return;
        _lastReport = what;
        MelonLoader.MelonLogger.Msg("Player rig: " + what);
    }

    // a null, collected or destroyed object counts as dead
    public static bool IsAlive(Object obj) => obj != null && !obj.WasCollected && obj;
}
