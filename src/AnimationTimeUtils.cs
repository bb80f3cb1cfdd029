using System;

/// <summary>
/// Animations are stored at a given 15fps
/// The API transfers times in milliseconds
/// This utility file allows for easy conversions between the two and makes it easier to follow along
/// as to what we're doing with types
/// </summary>
public static class AnimationTimeUtils
{
    /// <summary>
    /// Converts a given frame at a given fps to milliseconds
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="fps"></param>
    /// <returns></returns>
    public static long FrameToMS(int frame, int fps)
    {
        // Rounds to the nearest millisecond. At 15 fps, frame 1 is 66.67 ms and becomes 67. An fps
        // of 0 makes Convert throw OverflowException.
        return Convert.ToInt64(Math.Round(((double)frame / fps) * 1000));
    }

    /// <summary>
    /// Converts a given ms time to the closest frame for an anim at a given fps
    /// </summary>
    /// <param name="ms"></param>
    /// <param name="fps"></param>
    /// <returns></returns>
    public static int MSToFrame(long ms, int fps)
    {
        // Works out to ms * fps / 1000, rounded. At 15 fps, 100 ms is 1.5 frames and becomes 2.
        // Exact halves round to the even frame.
        return (int)Math.Round(((double)ms / 1000) / (1 / (double)fps));
    }

    /// <summary>
    /// Converts a given ms time to the floored frame for an anim at a given fps.
    /// This is usually used for when we're finding the start and end frames
    /// for the anim playback
    /// </summary>
    /// <param name="ms"></param>
    /// <param name="fps"></param>
    /// <returns></returns>
    public static int MSFlooredToFrame(long ms, int fps)
    {
        // Floors instead of rounding, so 100 ms at 15 fps gives frame 1.
        return (int)Math.Floor(((double)ms / 1000) / (1 / (double)fps));
    }
}
