using UnityEngine;

/// <summary>
/// A colour change from startColor to endColor over a span of time in ms.
/// </summary>
public class ColorCurve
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
}
