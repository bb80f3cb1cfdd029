using BotTangoSerial;
using UnityEngine;

/// <summary>
/// A cubic Bezier from Start to End over time. The control points are offsets: StartControl from
/// Start and EndControl from End, so a curve made from two points alone eases in and out.
/// </summary>
public class BezierCurve
{
    public Point Start;
    public Point StartControl;
    public Point EndControl;
    public Point End;

    public BezierCurve(Point start, Point end) : this(start, new Point(0, 0), new Point(0, 0), end)
    {
    }

    public BezierCurve(Point start, Point startControl, Point endControl, Point end)
    {
        Start = start;
        StartControl = startControl;
        EndControl = endControl;
        End = end;
    }

    public long StartTime => (long)Start.X;

    public long EndTime => (long)End.X;

    /// <summary>
    /// The movement at a time: the curve parameter is searched until its time is within
    /// toleranceMS of the one asked for. Outside the curve, its first or last value.
    /// </summary>
    public float Evaluate(long timeInMS, float toleranceMS)
    {
        if (timeInMS <= Start.X)
        {
            return Start.Y;
        }
        if (timeInMS >= End.X)
        {
            return End.Y;
        }

        float low = 0f;
        float high = 1f;
        float t = 0.5f;
        for (int i = 0; i < 64; i++)
        {
            t = (low + high) / 2f;
            float x = Cubic(Start.X, Start.X + StartControl.X, End.X + EndControl.X, End.X, t);
            if (Mathf.Abs(x - timeInMS) <= toleranceMS)
            {
                break;
            }
            if (x < timeInMS)
            {
                low = t;
            }
            else
            {
                high = t;
            }
        }
        return Cubic(Start.Y, Start.Y + StartControl.Y, End.Y + EndControl.Y, End.Y, t);
    }

    private static float Cubic(float p0, float p1, float p2, float p3, float t)
    {
        float u = 1f - t;
        return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
    }
}
