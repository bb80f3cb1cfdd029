using System.Collections.Generic;
using JalveVio.Bottango.Articulation;

/// <summary>
/// Drives an on/off event: holds whether it is on, and carries its one effector. Its curves switch
/// it on or off at their start.
/// </summary>
public class OnOffAnimatableDriver : IAnimatableDriver
{
    private readonly OnOffEventCaster eventCaster;
    private IAnimatableDriverTarget currentTarget;

    public OnOffAnimatableDriver(OnOffEventCaster eventCaster, bool startOn)
    {
        this.eventCaster = eventCaster;
        currentTarget = new OnOffDriverTarget(this, startOn);
    }

    public IAnimatable GetAnimatable() => eventCaster;

    public IAnimatableDriverTarget GetCurrentTarget() => currentTarget;

    public void SetCurrentTarget(IAnimatableDriverTarget target)
    {
        currentTarget = target;
    }

    public List<IHardwareEffector> GetHardwareEffectors(bool includeSubAnimatables)
    {
        return new List<IHardwareEffector> { eventCaster };
    }

    public List<IAnimatable> GetAllSiblingAnimatables()
    {
        return new List<IAnimatable> { eventCaster };
    }

    public List<IAnimatable> GetAllSubAnimatables(bool recursive, bool includeSelf)
    {
        return includeSelf ? new List<IAnimatable> { eventCaster } : new List<IAnimatable>();
    }

    /// <summary>
    /// Nothing hangs below an on/off event.
    /// </summary>
    public List<IAnimatableDriverTarget> GetAllSubAnimatableDriverTargetsForThisAnimatableDriverTarget(IAnimatableDriverTarget target, bool recursive)
    {
        return new List<IAnimatableDriverTarget>();
    }

    public ISerialCurve ConvertMovementCurveToSerialCurve(IMovementCurve movementCurve)
    {
        return movementCurve is OnOffDriverMovementCurve onOff ? new OnOffCurve(onOff.StartTime, onOff.on) : null;
    }
}
