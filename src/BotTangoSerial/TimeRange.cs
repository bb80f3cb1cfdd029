/*
 * Holds an immutable pair of float start and end times, both set once by the constructor.
 */
namespace BotTangoSerial
{

    public class TimeRange
    {
        public TimeRange(float startTime, float endTime)
        {
            this.StartTime = startTime;
            this.EndTime = endTime;
        }

        public float StartTime { get; }
        public float EndTime { get; }
    }
}
