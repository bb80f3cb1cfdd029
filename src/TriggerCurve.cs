using BotTangoSerial;

/// <summary>
/// A trigger event fired at a time in ms; for a media effector the start of its media, offsetMS
/// into it.
/// </summary>
public class TriggerCurve : ISerialCurve
{
    public long StartTime;
    public long offsetMS;

    public TriggerCurve(long startTime, long offsetMS)
    {
        StartTime = startTime;
        this.offsetMS = offsetMS;
    }

    public ISerialCurve CloneAndOffsetByTime(long offsetMS)
    {
        return new TriggerCurve(StartTime + offsetMS, this.offsetMS);
    }

    public ICommandIntent GetSetCurveCommandIntent(ISerialHardwareConfiguration hardwareConfiguration)
    {
        return new CommandIntent_SetTriggerCurve(hardwareConfiguration.GetIdentifier(), StartTime, offsetMS);
    }
}
