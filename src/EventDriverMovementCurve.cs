using System.Collections.Generic;

/// <summary>
/// A span of time in ms over which an event animatable (an on/off event, a media effector) is in
/// one state, sent to its effectors as the one curve its driver makes of it, at the span's start.
/// </summary>
public abstract class EventDriverMovementCurve : IMovementCurve
{
    protected readonly IAnimatableDriver animatableDriver;
    protected readonly List<IHardwareEffector> hardwareEffectors;
    public long StartTime;
    public long EndTime;

    protected EventDriverMovementCurve(IAnimatableDriver animatableDriver, long startTime, long endTime, List<IHardwareEffector> hardwareEffectors)
    {
        this.animatableDriver = animatableDriver;
        StartTime = startTime;
        EndTime = endTime;
        this.hardwareEffectors = hardwareEffectors;
    }

    public long GetStartTimeInMS() => StartTime;

    public long GetDurrationInMS() => EndTime - StartTime;

    public IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    public List<IHardwareEffector> GetHardwareEffectors() => hardwareEffectors;

    public bool HasHardwareEffectors() => hardwareEffectors.Count > 0;

    public void TryEnqueueHardwareRequests() => IMovementCurve.EnqueueHardwareRequests(this);

    public void EvaluateForView(long timeInMS)
    {
        animatableDriver.SetCurrentTarget(GetDriverTargetForPlaybackTimeInMS(timeInMS));
    }

    public void FinishForView()
    {
        EvaluateForView(EndTime);
    }

    /// <summary>
    /// The span is clamped to the times; a start moved later keeps the state from there on.
    /// </summary>
    public virtual void Trim(long startTimeInMS, long endTimeInMS, bool shiftToTrimStart)
    {
        StartTime = System.Math.Min(System.Math.Max(startTimeInMS, StartTime), EndTime);
        EndTime = System.Math.Min(System.Math.Max(endTimeInMS, StartTime), EndTime);
        if (shiftToTrimStart)
        {
            OffsetStartTimeInMS(-startTimeInMS);
        }
    }

    public void OffsetStartTimeInMS(long offsetInMS)
    {
        StartTime += offsetInMS;
        EndTime += offsetInMS;
    }

    public abstract IMovementCurve Clone();

    public abstract IAnimatableDriverTarget GetDriverTargetForPlaybackTimeInMS(long timeInMS);
}
