using BotTangoSerial;

/// <summary>
/// A curve in the form a driver board plays it, with times on the serial clock.
/// </summary>
public interface ISerialCurve
{
    /// <summary>
    /// A copy with every time moved later by offsetMS, for example from a sequence's own
    /// timeline onto the serial clock.
    /// </summary>
    ISerialCurve CloneAndOffsetByTime(long offsetMS);

    /// <summary>
    /// The intent that sends this curve to the effector described by the configuration.
    /// </summary>
    ICommandIntent GetSetCurveCommandIntent(ISerialHardwareConfiguration hardwareConfiguration);
}
