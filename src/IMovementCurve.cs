using System.Collections.Generic;

/// <summary>
/// One stretch of an animatable's motion on a timeline in ms: shown in the studio as time passes
/// and sent to the hardware effectors that carry it.
/// </summary>
public interface IMovementCurve
{
    long GetStartTimeInMS();

    long GetDurrationInMS();

    IAnimatableDriver GetAnimatableDriver();

    List<IHardwareEffector> GetHardwareEffectors();

    /// <summary>
    /// True when the curve has effectors to be sent to.
    /// </summary>
    bool HasHardwareEffectors();

    /// <summary>
    /// Gives each effector's driver the curve, with times counted from now on the serial clock;
    /// effectors on no driver are skipped.
    /// </summary>
    void TryEnqueueHardwareRequests();

    /// <summary>
    /// Shows the animatable where the curve is at the time.
    /// </summary>
    void EvaluateForView(long timeInMS);

    /// <summary>
    /// Shows the animatable where the curve ends.
    /// </summary>
    void FinishForView();

    /// <summary>
    /// Keeps only the part of the curve between the two times (clamped to the curve). With
    /// shiftToTrimStart every time is then moved so that startTimeInMS becomes 0.
    /// </summary>
    void Trim(long startTimeInMS, long endTimeInMS, bool shiftToTrimStart);

    IMovementCurve Clone();

    void OffsetStartTimeInMS(long offsetInMS);

    IAnimatableDriverTarget GetDriverTargetForPlaybackTimeInMS(long timeInMS);
}
