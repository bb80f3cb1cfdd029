using System.Collections.Generic;

/// <summary>
/// An on/off event held on or off from a switch to the next one.
/// </summary>
public class OnOffDriverMovementCurve : EventDriverMovementCurve
{
    public readonly bool on;

    public OnOffDriverMovementCurve(IAnimatableDriver animatableDriver, long startTime, long endTime, bool on, List<IHardwareEffector> hardwareEffectors)
        : base(animatableDriver, startTime, endTime, hardwareEffectors)
    {
        this.on = on;
    }

    public override IMovementCurve Clone()
    {
        return new OnOffDriverMovementCurve(animatableDriver, StartTime, EndTime, on, new List<IHardwareEffector>(hardwareEffectors));
    }

    public override IAnimatableDriverTarget GetDriverTargetForPlaybackTimeInMS(long timeInMS)
    {
        return new OnOffDriverTarget(animatableDriver, on);
    }
}
