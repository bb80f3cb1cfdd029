/*
 * Gives the library a millisecond clock through a swappable provider. By default the clock is a
 * stopwatch started when SerialTime is first used, and assigning Now swaps in a frozen value.
 */
using System;

namespace BotTangoSerial
{
    public class SerialTime
    {
        /// <summary>
        /// Shared by all callers, so every timeout and log timestamp follows whichever provider is
        /// set here.
        /// </summary>
        internal static ISerialTime _time = new StopwatchTimePrivder();


        public static long Now
        {
            get
            {
                return _time.Now;
            }

            // Assigning replaces the provider with a fixed clock that stays at the given value
            // until the next assignment.
            set
            {
                _time = new FakeTimeProvider(value);
            }
        }
    }

    class SystemTimeProvider : ISerialTime
    {
        /// <summary>
        /// Milliseconds since this provider was created, taken from the wall clock.
        /// </summary>
        private long _baseline = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

        public long Now
        {
            get
            {
                return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - _baseline;
            }
        }
    }

    class FakeTimeProvider : ISerialTime
    {
        long _fakeTime = 0;
        public long Now
        {
            get
            {
                return _fakeTime;
            }
        }

        public FakeTimeProvider(long fakeTime)
        {
            _fakeTime = fakeTime;
        }
    }

    class StopwatchTimePrivder : ISerialTime
    {
        System.Diagnostics.Stopwatch stopWatch;

        public long Now
        {
            get
            {
                return GetNow();
            }
        }

        public StopwatchTimePrivder()
        {
            stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
        }

        long GetNow()
        {
            return stopWatch.ElapsedMilliseconds;
        }
    }

}
