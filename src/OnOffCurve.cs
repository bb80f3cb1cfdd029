using BotTangoSerial;

/// <summary>
/// An on/off event switched on or off at a time in ms.
/// </summary>
public class OnOffCurve : ISerialCurve
{
    public long StartTime;
    public bool on;

    public OnOffCurve(long startTime, bool on)
    {
        StartTime = startTime;
        this.on = on;
    }

    public ISerialCurve CloneAndOffsetByTime(long offsetMS)
    {
        return new OnOffCurve(StartTime + offsetMS, on);
    }

    public ICommandIntent GetSetCurveCommandIntent(ISerialHardwareConfiguration hardwareConfiguration)
    {
        return new CommandIntent_SetOnOffCurve(hardwareConfiguration.GetIdentifier(), StartTime, on);
    }
}
