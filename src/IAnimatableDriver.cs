using System.Collections.Generic;

/// <summary>
/// Moves an animatable: holds where it is now (its current target), names the hardware effectors
/// that carry its motion, and turns its movement curves into the curves its drivers are sent.
/// </summary>
public interface IAnimatableDriver
{
    IAnimatable GetAnimatable();

    IAnimatableDriverTarget GetCurrentTarget();

    /// <summary>
    /// Shows the animatable at the target (the studio's view); nothing is sent to hardware.
    /// </summary>
    void SetCurrentTarget(IAnimatableDriverTarget target);

    /// <summary>
    /// The effectors this driver moves, and with includeSubAnimatables also those of every
    /// animatable below it.
    /// </summary>
    List<IHardwareEffector> GetHardwareEffectors(bool includeSubAnimatables);

    /// <summary>
    /// Every animatable moved through this driver, its own animatable included.
    /// </summary>
    List<IAnimatable> GetAllSiblingAnimatables();

    /// <summary>
    /// The animatables hanging below this driver's animatable: its children, or with recursive
    /// all of its descendants; with includeSelf its own animatable first.
    /// </summary>
    List<IAnimatable> GetAllSubAnimatables(bool recursive, bool includeSelf);

    /// <summary>
    /// The targets of the animatables below this driver's animatable (all of its descendants with
    /// recursive) while it is at the target.
    /// </summary>
    List<IAnimatableDriverTarget> GetAllSubAnimatableDriverTargetsForThisAnimatableDriverTarget(IAnimatableDriverTarget target, bool recursive);

    /// <summary>
    /// The serial curve a driver board plays for this movement curve, or null when the curve has
    /// nothing to play on hardware.
    /// </summary>
    ISerialCurve ConvertMovementCurveToSerialCurve(IMovementCurve movementCurve);
}
