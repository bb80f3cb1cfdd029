using System.Collections.Generic;

/// <summary>
/// Drives a media effector: holds where in its media it plays (no target while nothing plays), and
/// carries the effector. Its curves trigger the media at their start.
/// </summary>
public class MediaAnimatableDriver : IAnimatableDriver
{
    private readonly BotMediaEffector mediaEffector;
    private IAnimatableDriverTarget currentTarget;

    public MediaAnimatableDriver(BotMediaEffector mediaEffector)
    {
        this.mediaEffector = mediaEffector;
    }

    public IAnimatable GetAnimatable() => mediaEffector;

    public IAnimatableDriverTarget GetCurrentTarget() => currentTarget;

    public void SetCurrentTarget(IAnimatableDriverTarget target)
    {
        currentTarget = target;
    }

    public List<IHardwareEffector> GetHardwareEffectors(bool includeSubAnimatables)
    {
        return new List<IHardwareEffector> { mediaEffector };
    }

    public List<IAnimatable> GetAllSiblingAnimatables()
    {
        return new List<IAnimatable> { mediaEffector };
    }

    public List<IAnimatable> GetAllSubAnimatables(bool recursive, bool includeSelf)
    {
        return includeSelf ? new List<IAnimatable> { mediaEffector } : new List<IAnimatable>();
    }

    /// <summary>
    /// Nothing hangs below a media effector.
    /// </summary>
    public List<IAnimatableDriverTarget> GetAllSubAnimatableDriverTargetsForThisAnimatableDriverTarget(IAnimatableDriverTarget target, bool recursive)
    {
        return new List<IAnimatableDriverTarget>();
    }

    public ISerialCurve ConvertMovementCurveToSerialCurve(IMovementCurve movementCurve)
    {
        return movementCurve is MediaDriverMovementCurve media ? new TriggerCurve(media.StartTime, media.mediaOffsetMS) : null;
    }
}
