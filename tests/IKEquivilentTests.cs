/*
 * Builds a small arm of parts with views in the scene and checks IKEquivilent, the copy of an IK
 * chain that the solve runs on. The tests check that the copy's objects take the parts' world
 * poses and that its solver brings the tip to the chain's target. They also check that joint
 * limits hold and that the solve is copied back onto the part views only while syncing is on.
 * BuildArm runs first in each test, since it creates the EventsManager and PartDepot objects
 * before any part.
 */
using JalveVio.Bottango;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using UnityEngine;
using Xunit;

public class IKEquivilentTests : EngineTest
{
    /// <summary>
    /// A part with no behaviour of its own, used for the arm's plain links.
    /// </summary>
    private class Marker : Part { }

    private Part body, bracket, tip;
    private ArticulationJoint shoulder, elbow;
    private IKChain chain;

    /// <summary>
    /// A body turned 30 degrees, and under it shoulder, bracket, elbow and tip views along x; the chain's view is the target.
    /// </summary>
    private void BuildArm()
    {
        Make<EventsManager>();
        Make<PartDepot>();
        // The body's 30 degrees and the shoulder's 10 make every view's world pose differ from its
        // local pose, so the copy has to match world poses.
        body = Add(new Marker(), "body", null, new Vector3(1f, 2f, 0f), 30f);
        shoulder = Add(new ArticulationJoint(), "shoulder", body, new Vector3(0.5f, 0f, 0f), 10f);
        // The bracket sits between two joints; the copy gives it a sim of its own but leaves it
        // out of the solver's nodes.
        bracket = Add(new Marker(), "bracket", shoulder, new Vector3(0.5f, 0f, 0f), 0f);
        elbow = Add(new ArticulationJoint(), "elbow", bracket, new Vector3(0.5f, 0f, 0f), 20f);
        tip = Add(new Marker(), "tip", elbow, new Vector3(1f, 0f, 0f), 0f);
        // The target is in reach: the shoulder sits at about (1.433, 2.25) in world space, about
        // 1.37 from (2, 3.5), and the tip can be anywhere from 0 to 2 from the shoulder (1 to the
        // elbow, then 1 more).
        chain = Add(new IKChain { rootJoint = shoulder, TipPoint = tip }, "target", null, new Vector3(2f, 3.5f, 0f), 0f);
    }

    /// <summary>
    /// Gives the part a named view and sets its local pose; all angles turn about z, so the arm
    /// stays in the x-y plane, and a null parent leaves the view at the scene root.
    /// </summary>
    private static T Add<T>(T part, string name, Part parent, Vector3 localPosition, float angle) where T : Part
    {
        part.Name = name;
        part.partView = new GameObject(name).AddComponent<PartView>();
        part.partView.part = part;
        part.partView.transform.parent = parent?.partView.transform;
        part.partView.transform.localPosition = localPosition;
        part.partView.transform.localRotation = Quaternion.AngleAxis(angle, Vector3.forward);
        return part;
    }

    private static void AssertSamePose(Transform expected, Transform actual)
    {
        Assert.True(Vector3.Distance(expected.position, actual.position) < 1e-4f, actual.name);
        Assert.True(Quaternion.Angle(expected.rotation, actual.rotation) < 0.05f, actual.name);
    }

    [Fact]
    public void CopyMatchesThePartsWorldPosesAndSkipsTheInBetweenPart()
    {
        BuildArm();
        IKEquivilent copy = new IKEquivilent(chain, null);

        AssertSamePose(body.partView.transform, copy.topLevelParent);
        Transform sim = copy.rootObject.transform;
        foreach (Part part in new[] { shoulder, bracket, elbow, tip })
        {
            Assert.Equal(part.Name + " sim", sim.name);
            AssertSamePose(part.partView.transform, sim);
            // The sims nest one under another in chain order, so each step walks down to the first
            // child.
            sim = sim.childCount > 0 ? sim.GetChild(0) : null;
        }
        // The bracket's sim, the root sim's first child, is tagged to stay out of the solve, so
        // the solver's nodes list only the two joints and the tip.
        Assert.Equal("ExcludeFromIK", copy.rootObject.transform.GetChild(0).gameObject.tag);
        HybridInverseKinematicsNode solver = copy.rootObject.GetComponent<HybridInverseKinematicsNode>();
        Assert.Equal(new[] { "shoulder sim", "elbow sim", "tip sim" }, solver.nodes.ConvertAll(n => n.jointTransform.name));
        Assert.Equal("elbow sim", copy.GetJointEquivilentForJoint(elbow).name);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SolvingBringsTheTipToTheTargetAndSyncedJointsFollow(bool sync)
    {
        BuildArm();
        IKEquivilent copy = new IKEquivilent(chain, null);
        Vector3 tipBefore = tip.partView.transform.position;
        copy.SetSyncronizeWithParts(sync);

        copy.UpdateSolver();
        Frames(1);

        // The tip's sim is three levels under the root sim: bracket, then elbow, then tip.
        Transform tipSim = copy.rootObject.transform.GetChild(0).GetChild(0).GetChild(0);
        Vector3 target = chain.partView.transform.position;
        Assert.True(Vector3.Distance(tipSim.position, target) < 0.01f);
        // With syncing on, the tip's part view must also reach the target; with it off, the view
        // must stay where it was before the solve.
        Assert.Equal(sync ? target : tipBefore, tip.partView.transform.position, (a, b) => Vector3.Distance(a, b) < 0.01f);
    }

    [Fact]
    public void AJointStaysWithinItsLimitsWhileSolving()
    {
        BuildArm();
        // The elbow starts at 20 degrees, and a range of 15 to 20 leaves it almost no room to
        // move.
        elbow.minAngle = 15f;
        elbow.maxAngle = 20f;
        IKEquivilent copy = new IKEquivilent(chain, null);
        copy.SetSyncronizeWithParts(true);

        copy.UpdateSolver();
        Frames(1);

        Transform elbowView = elbow.partView.transform;
        float angle = elbowView.localRotation.eulerAngles.z;
        Assert.InRange(angle, 15f - 0.01f, 20f + 0.01f);
        // Because the narrow range keeps the tip short of the target, a distance over 0.1 shows
        // the limit was applied rather than ignored.
        Assert.True(Vector3.Distance(tip.partView.transform.position, chain.partView.transform.position) > 0.1f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DestroyRemovesTheCopyAndItsSyncStops(bool rootHasParent)
    {
        BuildArm();
        if (!rootHasParent)
        {
            // Without a parent, the shoulder's view sits at the scene root, and Destroy must still
            // remove the copy's top-level parent.
            shoulder.partView.transform.parent = null;
        }
        IKEquivilent copy = new IKEquivilent(chain, null);
        copy.SetSyncronizeWithParts(true);

        copy.Destroy();
        // The shoulder is turned after Destroy, and two frames later it must still read 50
        // degrees, so nothing from the copy writes back.
        shoulder.partView.transform.localRotation = Quaternion.AngleAxis(50f, Vector3.forward);
        Frames(2);

        // Unity's == reports a destroyed object as equal to null, so the check uses == instead of
        // Assert.Null.
        Assert.True(copy.topLevelParent == null);
        Assert.True(copy.rootObject == null);
        Assert.Equal(50f, shoulder.partView.transform.localRotation.eulerAngles.z, 0.01f);
    }
}
