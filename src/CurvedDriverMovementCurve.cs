/*
 * Wraps one Bezier curve with the animatable it drives and the effectors it plays on, so a
 * movement can be scheduled, trimmed, shifted and cloned. Start time and duration come straight
 * from the curve's start and end times. View evaluation samples the curve at a time and sets the
 * result as the animatable's current target. Hardware requests go through the static helper on
 * IMovementCurve.
 */
using System.Collections.Generic;

/// <summary>
/// An animatable's movement (0..1) along a Bezier over time, played on the effectors it was made
/// for.
/// </summary>
public class CurvedDriverMovementCurve : IMovementCurve
{
    /// <summary>
    /// How close in time (ms) an evaluation has to land to the time asked for.
    /// </summary>
    private const float EVALUATE_TOLERANCE_MS = 1f;

    public BezierCurve curve;
    private readonly IAnimatableDriver animatableDriver;
    private readonly List<IHardwareEffector> hardwareEffectors;

    public CurvedDriverMovementCurve(IAnimatableDriver animatableDriver, BezierCurve curve, List<IHardwareEffector> hardwareEffectors)
    {
        this.animatableDriver = animatableDriver;
        this.curve = curve;
        this.hardwareEffectors = hardwareEffectors;
    }

    public long GetStartTimeInMS() => curve.StartTime;

    public long GetDurrationInMS() => curve.EndTime - curve.StartTime;

    public IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    public List<IHardwareEffector> GetHardwareEffectors() => hardwareEffectors;

    /// <summary>
    /// The effector list given at construction must not be null, because its Count is read here.
    /// </summary>
    public bool HasHardwareEffectors() => hardwareEffectors.Count > 0;

    public void TryEnqueueHardwareRequests() => IMovementCurve.EnqueueHardwareRequests(this);

    public void EvaluateForView(long timeInMS)
    {
        animatableDriver.SetCurrentTarget(GetDriverTargetForPlaybackTimeInMS(timeInMS));
    }

    public void FinishForView()
    {
        // Finishing evaluates at the curve's end time, so the view rests on the final value.
        EvaluateForView(curve.EndTime);
    }

    public void Trim(long startTimeInMS, long endTimeInMS, bool shiftToTrimStart)
    {
        curve.Trim(startTimeInMS, endTimeInMS);
        if (shiftToTrimStart)
        {
            // With shiftToTrimStart the curve is moved by -startTimeInMS after trimming. For
            // example, trimming from 200 ms shifts every point 200 ms earlier, so the trim start
            // lands at 0.
            curve.OffsetByTime(-startTimeInMS);
        }
    }

    public IMovementCurve Clone()
    {
        // The clone gets its own effector list and the curve's Clone result, but it shares the
        // animatable with this one.
        return new CurvedDriverMovementCurve(animatableDriver, curve.Clone(), new List<IHardwareEffector>(hardwareEffectors));
    }

    public void OffsetStartTimeInMS(long offsetInMS)
    {
        curve.OffsetByTime(offsetInMS);
    }

    public IAnimatableDriverTarget GetDriverTargetForPlaybackTimeInMS(long timeInMS)
    {
        // Each call builds a new target from the curve's value at that time, evaluated within the
        // 1 ms tolerance.
        return new MovementDriverTarget(animatableDriver, curve.Evaluate(timeInMS, EVALUATE_TOLERANCE_MS));
    }
}
