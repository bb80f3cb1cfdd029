/*
 * Runs movement sequences and jogs against a started studio, then checks the curves sent to the
 * device since a mark, read with CurvesSince by code and by field position. Line builds a straight
 * Bezier move for one named effector part. The tests check how a new sequence merges with one
 * already in progress, how a follower's curves are fitted to its leader, and how jogs chain
 * through their completion callbacks. Each wait goes through Until, so a slow device fails the
 * test instead of hanging it.
 */
using System.Collections.Generic;
using System.Linq;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using Xunit;

public class MovementTests : DeviceTest
{
    /// <summary>
    /// Finds the first effector part with this name; First throws if there is none.
    /// </summary>
    private static IAnimatableDriver Driver(string part) =>
        PartDepot.Instance.GetParts<EffectorPart>().First(p => p.Name == part).GetAnimatableDriver();

    private static IMovementCurve Line(string part, long durationInMS, float from, float to)
    {
        IAnimatableDriver driver = Driver(part);
        // The curve goes from the from value at time 0 to the to value at durationInMS, on the
        // hardware effectors of the part's driver.
        return new CurvedDriverMovementCurve(driver, new BezierCurve(new Point(0, from), new Point(durationInMS, to)), driver.GetHardwareEffectors(false));
    }

    [Theory]
    [InlineData(MovementManager.MergeType.ReplaceSequenceAndIgnoreExistingCurves, true, true, true, 0)]
    [InlineData(MovementManager.MergeType.CreateNewSequenceAndKeepIncompleteCurves, true, true, false, 2)]
    [InlineData(MovementManager.MergeType.MergeNewCurvesIntoExistingSequence, false, false, false, 0)]
    public void MoveWhileASequenceRuns(MovementManager.MergeType mergeType, bool stopSent, bool newRuns, bool firstReportedEarly, int jawCurvesResent)
    {
        StartStudio();
        List<bool> firstDone = new List<bool>();
        IMovementCurve jawEnd = Line("Jaw", 200, 0.8f, 1);
        // The first sequence moves the jaw from 0 to 0.8 over 800 ms, then from 0.8 to 1 between
        // 800 and 1000 ms; firstDone records the flag each completion passes.
        jawEnd.OffsetStartTimeInMS(800);
        var first = new MovementManager.MovementSequence(new List<IMovementCurve> { Line("Jaw", 800, 0, 0.8f), jawEnd }, firstDone.Add, null, 0);
        var second = new MovementManager.MovementSequence(new List<IMovementCurve> { Line("Neck", 1500, 0, 1) }, null, null, 0);
        int mark = Mark();
        MovementManager.Instance.Move(first, MovementManager.MergeType.ReplaceSequenceAndIgnoreExistingCurves);
        // Both jaw lines must be sent before the 300 ms wait, so the second move lands partway
        // through the first line.
        Assert.True(Until(b => CurvesSince(mark, 9).Count == 2));
        RunFor(300);

        mark = Mark();
        MovementManager.Instance.Move(second, mergeType);
        Assert.True(Until(b => CurvesSince(mark, 10).Count == 1));
        RunFor(100);

        // Replacing and creating anew both stop the device and report the first sequence done
        // early with false; merging keeps the first sequence running.
        Assert.Equal(stopSent, StopSince(mark));
        Assert.Same(newRuns ? second : first, MovementManager.Instance.inProgressSequence);
        Assert.Equal(firstReportedEarly ? new[] { false } : new bool[0], firstDone);
        List<string[]> jaw = CurvesSince(mark, 9);
        Assert.Equal(jawCurvesResent, jaw.Count);
        if (jawCurvesResent > 0)
        {
            // What is left of the first line, from where the jaw had got to, then the whole second one.
            Assert.InRange(int.Parse(jaw[0][3]), 1, 799);
            Assert.InRange(int.Parse(jaw[0][4]), 1001, 1799);
            Assert.Equal("200", jaw[1][3]);
        }
        if (!newRuns)
        {
            // The neck's line starts where the first sequence had got to.
            Assert.InRange(first.GetDurration(), 1800, 2500);
            // Merging adds the neck line to the first sequence's two jaw lines, making three.
            Assert.Equal(3, first.curvesToPlay.Count);
        }

        Assert.True(Until(() => MovementManager.Instance.inProgressSequence == null));
        // A sequence that was not cut short reports true once when it ends; a replaced one has
        // already reported false.
        Assert.Equal(new[] { !firstReportedEarly }, firstDone);
        // A replaced sequence leaves the jaw shown where it was; else it is shown at the end of its move.
        Assert.Equal(firstReportedEarly, ((MovementDriverTarget)Driver("Jaw").GetCurrentTarget()).targetMovement < 0.99f);
    }

    [Theory]
    [InlineData(true, false, 1500, 0f)]
    [InlineData(true, true, 1700, 0.4f)]
    [InlineData(false, true, 1200, 0.4f)]
    [InlineData(true, true, 1750, 0.5f, true)]
    public void FollowerIsPostProcessedAgainstItsLeader(bool eyeMoves, bool lidMoves, int lidEndSignal, float lidShownAtEnd, bool lidInTwo = false)
    {
        StartStudio();
        List<IMovementCurve> curves = new List<IMovementCurve>();
        if (eyeMoves)
        {
            IAnimatableDriver eye = Driver("Eye");
            // The eye moves 0 to 1 over 1000 ms on an ease-in-out curve instead of a straight
            // line.
            curves.Add(new CurvedDriverMovementCurve(eye, BezierCurve.EaseInOut(new Point(0, 0), new Point(1000, 1)), eye.GetHardwareEffectors(false)));
        }
        if (lidMoves)
        {
            curves.Add(Line("Lid", 1000, 0, 0.4f));
        }
        if (lidInTwo)
        {
            // A second line of the lid, straight on from the first: one fitted line spans both.
            curves.Add(Line("Lid", 500, 0.4f, 0.5f));
            curves.Last().OffsetStartTimeInMS(1000);
        }

        int mark = Mark();
        MovementManager.Instance.Move(new MovementManager.MovementSequence(curves, null, null, 0), MovementManager.MergeType.ReplaceSequenceAndIgnoreExistingCurves);
        Assert.True(Until(() => MovementManager.Instance.inProgressSequence == null));
        // Waits until the last curve sent under 12 carries this row's expected value in field 7.
        Assert.True(Until(b => CurvesSince(mark, 12).Count > 0 && CurvesSince(mark, 12).Last()[7] == lidEndSignal.ToString()));

        // In every row, the first curve sent under 12 has 1000 in field 4.
        Assert.Equal("1000", CurvesSince(mark, 12)[0][4]);
        // The lid's shown target is 0 when it does not move, 0.4 after one line, and 0.5 after
        // both.
        Assert.Equal(lidShownAtEnd, ((MovementDriverTarget)Driver("Lid").GetCurrentTarget()).targetMovement, 3);
        // One curve is sent under 11 when the eye moves, and none otherwise.
        Assert.Equal(eyeMoves ? 1 : 0, CurvesSince(mark, 11).Count);
    }

    [Fact]
    public void JogsChainThroughTheirCompletion()
    {
        StartStudio();
        IAnimatableDriver jaw = Driver("Jaw");
        bool chainDone = false;
        var toLow = new Jogger.JogParams(new List<IAnimatableDriverTarget> { new MovementDriverTarget(jaw, 0f) });
        var toHigh = new Jogger.JogParams(new List<IAnimatableDriverTarget> { new MovementDriverTarget(jaw, 1f) }) { curved = true };
        // toLow's completion starts toHigh, so the two jogs run one after the other, and chainDone
        // takes toHigh's completed flag.
        toLow.onComplete = completed => Jogger.SendJog(toHigh);
        toHigh.onComplete = completed => chainDone = completed;

        int mark = Mark();
        Jogger.SendJog(toLow);
        Assert.True(Until(() => chainDone));

        List<string[]> jaw9 = CurvesSince(mark, 9);
        // Each jog sends exactly one jaw curve, so the two fields checked below belong to toLow
        // and toHigh in that order.
        Assert.Equal(2, jaw9.Count);
        Assert.Equal(new[] { "500", "1500", "1000" }, new[] { jaw9[0][3], jaw9[0][4], jaw9[0][7] });
        Assert.Equal(new[] { "1000", "1000", "2000" }, new[] { jaw9[1][3], jaw9[1][4], jaw9[1][7] });
        // After the chain, the jaw is shown at the high target, 1.
        Assert.Equal(1f, ((MovementDriverTarget)jaw.GetCurrentTarget()).targetMovement);

        mark = Mark();
        Jogger.SendJog(new List<IAnimatableDriverTarget> { new MovementDriverTarget(jaw, 1f) });
        Assert.True(Until(b => CurvesSince(mark, 9, true).Count == 1));
        // A jog to where the jaw already is still sends a curve when called this way, but with
        // forceIfAlreadyAtTarget off, GetJogCurves returns none.
        Assert.Empty(Jogger.GetJogCurves(new Jogger.JogParams(new List<IAnimatableDriverTarget> { new MovementDriverTarget(jaw, 1f) }) { forceIfAlreadyAtTarget = false }));
    }
}
