using System.Collections.Generic;

/// <summary>
/// A media effector playing its media over a span, from mediaOffsetMS into the media at the
/// span's start.
/// </summary>
public class MediaDriverMovementCurve : EventDriverMovementCurve
{
    public long mediaOffsetMS;

    public MediaDriverMovementCurve(IAnimatableDriver animatableDriver, long startTime, long endTime, long mediaOffsetMS, List<IHardwareEffector> hardwareEffectors)
        : base(animatableDriver, startTime, endTime, hardwareEffectors)
    {
        this.mediaOffsetMS = mediaOffsetMS;
    }

    /// <summary>
    /// A start moved later starts the media that much further into it.
    /// </summary>
    public override void Trim(long startTimeInMS, long endTimeInMS, bool shiftToTrimStart)
    {
        mediaOffsetMS += System.Math.Min(System.Math.Max(startTimeInMS, StartTime), EndTime) - StartTime;
        base.Trim(startTimeInMS, endTimeInMS, shiftToTrimStart);
    }

    public override IMovementCurve Clone()
    {
        return new MediaDriverMovementCurve(animatableDriver, StartTime, EndTime, mediaOffsetMS, new List<IHardwareEffector>(hardwareEffectors));
    }

    /// <summary>
    /// Where in its media the effector is while the media plays; null (nothing playing) outside.
    /// </summary>
    public override IAnimatableDriverTarget GetDriverTargetForPlaybackTimeInMS(long timeInMS)
    {
        if (timeInMS < StartTime || timeInMS >= EndTime)
        {
            return null;
        }
        return new MediaDriverTarget(animatableDriver, mediaOffsetMS + timeInMS - StartTime);
    }
}
