using BotTangoSerial;
using UnityEngine;

/// <summary>
/// A cubic Bezier from Start to End over time. The control points are offsets: StartControl from
/// Start and EndControl from End, so a curve made from two points alone runs straight from Start
/// to End.
/// </summary>
public class BezierCurve : ISerialCurve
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

        float t = ParameterForTime(timeInMS, toleranceMS);
        return Cubic(Start.Y, Start.Y + StartControl.Y, End.Y + EndControl.Y, End.Y, t);
    }

    /// <summary>
    /// The curve parameter (0..1) whose time is within toleranceMS of the one asked for.
    /// </summary>
    private float ParameterForTime(float timeInMS, float toleranceMS)
    {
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
        return t;
    }

    /// <summary>
    /// A curve whose controls lie a third of the way along in time at the end values, so it
    /// leaves and arrives slowly.
    /// </summary>
    public static BezierCurve EaseInOut(Point start, Point end)
    {
        float third = (end.X - start.X) / 3f;
        return new BezierCurve(start, new Point(third, 0), new Point(-third, 0), end);
    }

    public BezierCurve Clone()
    {
        return new BezierCurve(Start, StartControl, EndControl, End);
    }

    public void OffsetByTime(long offsetMS)
    {
        Start.X += offsetMS;
        End.X += offsetMS;
    }

    /// <summary>
    /// Keeps the part between the two times (clamped to the curve), split off with de Casteljau so
    /// the shape is unchanged; a start past the end leaves a zero-length curve there.
    /// </summary>
    public void Trim(long startTimeInMS, long endTimeInMS)
    {
        float from = System.Math.Min(System.Math.Max(startTimeInMS, Start.X), End.X);
        float to = System.Math.Min(System.Math.Max(endTimeInMS, from), End.X);
        if (from > Start.X)
        {
            Split(ParameterForTime(from, 0.01f), false);
            Start.X = from;
        }
        if (to < End.X)
        {
            Split(ParameterForTime(to, 0.01f), true);
            End.X = to;
        }
    }

    /// <summary>
    /// Keeps the half before (keepFirst) or after the parameter t.
    /// </summary>
    private void Split(float t, bool keepFirst)
    {
        Point p0 = Start;
        Point p1 = new Point(Start.X + StartControl.X, Start.Y + StartControl.Y);
        Point p2 = new Point(End.X + EndControl.X, End.Y + EndControl.Y);
        Point p3 = End;
        Point p01 = Between(p0, p1, t);
        Point p12 = Between(p1, p2, t);
        Point p23 = Between(p2, p3, t);
        Point p012 = Between(p01, p12, t);
        Point p123 = Between(p12, p23, t);
        Point middle = Between(p012, p123, t);
        if (keepFirst)
        {
            SetAbsolute(p0, p01, p012, middle);
        }
        else
        {
            SetAbsolute(middle, p123, p23, p3);
        }
    }

    private void SetAbsolute(Point start, Point startControl, Point endControl, Point end)
    {
        Start = start;
        StartControl = new Point(startControl.X - start.X, startControl.Y - start.Y);
        EndControl = new Point(endControl.X - end.X, endControl.Y - end.Y);
        End = end;
    }

    private static Point Between(Point a, Point b, float t)
    {
        return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    public ISerialCurve CloneAndOffsetByTime(long offsetMS)
    {
        BezierCurve clone = Clone();
        clone.OffsetByTime(offsetMS);
        return clone;
    }

    public ICommandIntent GetSetCurveCommandIntent(ISerialHardwareConfiguration hardwareConfiguration)
    {
        return new CommandIntent_SetBezierCurve(this, hardwareConfiguration);
    }

    private static float Cubic(float p0, float p1, float p2, float p3, float t)
    {
        float u = 1f - t;
        return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
    }
}
