/*
 * Holds a fade between two colours over a span of ms; it can be copied shifted in time, or turned
 * into a set-colour-curve intent for one effector.
 */
using BotTangoSerial;
using UnityEngine;

/// <summary>
/// A colour change from startColor to endColor over a span of time in ms.
/// </summary>
public class ColorCurve : ISerialCurve
{
    public Color startColor;
    public Color endColor;
    public long StartTime;
    public long EndTime;

    public ColorCurve(long startTime, long endTime, Color startColor, Color endColor)
    {
        StartTime = startTime;
        EndTime = endTime;
        this.startColor = startColor;
        this.endColor = endColor;
    }

    public ISerialCurve CloneAndOffsetByTime(long offsetMS)
    {
        // Both ends move by the offset, so the length is kept: 100–600 offset by 50 gives 150–650.
        return new ColorCurve(StartTime + offsetMS, EndTime + offsetMS, startColor, endColor);
    }

    public ICommandIntent GetSetCurveCommandIntent(ISerialHardwareConfiguration hardwareConfiguration)
    {
        // The intent names the effector by its driver identifier.
        return new CommandIntent_SetColorCurve(hardwareConfiguration.GetIdentifier(), this);
    }
}
