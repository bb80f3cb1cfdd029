using System.Collections.Generic;
using BotTangoSerial;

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

    /// <summary>
    /// What TryEnqueueHardwareRequests does for a curve whose driver converts it to a serial curve:
    /// the serial curve, moved onto the serial clock, goes to each effector's driver (none when the
    /// driver makes no serial curve of it).
    /// </summary>
    static void EnqueueHardwareRequests(IMovementCurve movementCurve)
    {
        ISerialCurve serialCurve = movementCurve.GetAnimatableDriver().ConvertMovementCurveToSerialCurve(movementCurve);
        if (serialCurve == null)
        {
            return;
        }

        serialCurve = serialCurve.CloneAndOffsetByTime(SerialTime.Now);
        foreach (IHardwareEffector effector in movementCurve.GetHardwareEffectors())
        {
            SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(effector);
            if (controller != null)
            {
                controller.AddCurveIntent(serialCurve.GetSetCurveCommandIntent(effector.GenerateSerialHardwareConfiguration(null)));
            }
        }
    }
}
