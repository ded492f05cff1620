/*
 * Checks the pose helpers and the body solver against positions worked out by hand. The rotation
 * checks pin the game's axes, with +Z as forward and +Y as up. TurnAround must turn a pose half a
 * circle about a vertical line through a pivot. BodySolver must hold both arm segments at their
 * calibrated lengths for any hand target. Every test starts from the Standing pose, whose
 * rotations are all identity, so any rotation in a result comes from the code under test.
 */
using System.Numerics;
using BrutalistickMP.Core;
using Xunit;

namespace BrutalistickMP.Tests;

public class PoseTests
{
    /// <summary>
    /// Compares by Euclidean distance rather than per component, and the 1e-4 default absorbs float
    /// rounding from quaternion products.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        => Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// A 1.7 m figure with its feet at the origin and its hands 0.2 m to either side on X at 0.85
    /// m; it serves both as calibration and as live input.
    /// </summary>
    private static PoseData Standing() => new()
    {
        HeadPos = new(0, 1.7f, 0), ChestPos = new(0, 1.4f, 0), PelvisPos = new(0, 1.0f, 0), FeetPos = new(0, 0, 0),
        LeftHandPos = new(-0.2f, 0.85f, 0), RightHandPos = new(0.2f, 0.85f, 0),
        HeadRot = Quaternion.Identity, ChestRot = Quaternion.Identity, PelvisRot = Quaternion.Identity,
        LeftHandRot = Quaternion.Identity, RightHandRot = Quaternion.Identity,
    };

    [Fact]
    public void Rotations_FollowTheGamesAxes()
    {
        // A look toward (1,0,1) with Y up must send local +Z to about (0.707,0,0.707) and leave +Y
        // pointing up.
        var look = PoseMath.LookRotation(new Vector3(1, 0, 1), Vector3.UnitY);
        Near(Vector3.Normalize(new Vector3(1, 0, 1)), PoseMath.Rotate(look, Vector3.UnitZ));
        Near(Vector3.UnitY, PoseMath.Rotate(look, Vector3.UnitY));

        var from = new Vector3(0, 2, 0);
        var to = new Vector3(1, 0, -1);
        // The source vector has length 2, so this shows FromTo depends only on direction: it maps
        // the unit Y onto the normalised target.
        Near(Vector3.Normalize(to), PoseMath.Rotate(PoseMath.FromTo(from, to), Vector3.Normalize(from)));
        // Opposite vectors leave the turning axis undefined, so only the end direction, -X, is
        // checked.
        Near(-Vector3.UnitX, PoseMath.Rotate(PoseMath.FromTo(Vector3.UnitX, -Vector3.UnitX), Vector3.UnitX));

        // Looking 80 degrees down still faces the way the head is turned.
        var down = Quaternion.CreateFromYawPitchRoll(MathF.PI / 2, 80 * MathF.PI / 180, 0);
        Near(Vector3.UnitX, PoseMath.FlatForward(down));
        // At exactly 90 degrees of pitch the rotated forward points straight down and has no
        // horizontal part, yet the result must still be +X.
        Near(Vector3.UnitX, PoseMath.FlatForward(Quaternion.CreateFromYawPitchRoll(MathF.PI / 2, MathF.PI / 2, 0)));
    }

    [Fact]
    public void TurnAround_PutsTheCopyFacingBackAcrossThePivot()
    {
        var pose = Standing();
        var pivot = new Vector3(0, 0, 1);
        // Head at z=0 and pivot at z=1 give z = 1 + (1 - 0) = 2, and height is kept.
        var echo = PoseMath.TurnAround(pose, pivot);
        Near(new Vector3(0, 1.7f, 2), echo.HeadPos);
        // The right hand starts at x=+0.2 and ends at x=-0.2: a half turn about the vertical, not
        // a mirror, so the hand stays the right hand.
        Near(new Vector3(-0.2f, 0.85f, 2), echo.RightHandPos);
        Near(-Vector3.UnitZ, PoseMath.FlatForward(echo.HeadRot));
    }

    [Fact]
    public void BodySolver_KeepsBothLimbLengths_WhereverTheHandGoes()
    {
        var cal = Standing();
        var solver = new BodySolver(cal, Vector3.UnitX * 0.3f, Vector3.UnitX * 0.4f);
        // AddRigid and AddLimb return indices into the output array that Solve fills.
        var head = solver.AddRigid(BodyFrame.Head, new PartPose(new Vector3(0, 1.75f, 0.05f), Quaternion.Identity));
        // An upper arm hanging 0.3 m from the shoulder, and a forearm of 0.25 m below it.
        var (upper, lower) = solver.AddLimb(false, LimbSide.Right,
            new PartPose(new Vector3(0.2f, 1.4f, 0), Quaternion.Identity), Vector3.Zero, new Vector3(0, -0.3f, 0),
            new PartPose(new Vector3(0.2f, 1.1f, 0), Quaternion.Identity), Vector3.Zero, new Vector3(0, -0.25f, 0));
        // The head plus the two segments of the one limb make three parts.
        Assert.Equal(3, solver.Count);

        var output = new PartPose[solver.Count];
        // Targets in front, sideways, far out of reach at (3,3,3), and about 0.03 m from the
        // shoulder, which forces the arm to fold almost fully.
        foreach (var hand in new[] { new Vector3(0.2f, 1.2f, 0.3f), new Vector3(0.6f, 1.4f, 0), new Vector3(3, 3, 3), new Vector3(0.2f, 1.38f, 0.02f) })
        {
            var pose = Standing();
            pose.RightHandPos = hand;
            // Moving the head 0.5 m forward checks that the rigid part keeps its calibrated
            // offset, (0,1.75,0.05) against (0,1.7,0), so it should land at (0,1.75,0.55).
            pose.HeadPos += new Vector3(0, 0, 0.5f);
            solver.Solve(pose, output);

            var shoulder = output[upper].Position;
            var elbow = output[lower].Position;
            // The wrist is not output directly, so it is rebuilt by rotating the forearm's local
            // end, (0,-0.25,0), by the forearm rotation.
            var wrist = elbow + PoseMath.Rotate(output[lower].Rotation, new Vector3(0, -0.25f, 0));
            Assert.Equal(0.3f, Vector3.Distance(shoulder, elbow), 3);
            Assert.Equal(0.25f, Vector3.Distance(elbow, wrist), 3);
            // Only the hand and head moved, so the shoulder must stay at its calibrated point
            // however far the hand is.
            Near(new Vector3(0.2f, 1.4f, 0), shoulder);
            Near(new Vector3(0, 1.75f, 0.55f), output[head].Position);
        }
    }
}
