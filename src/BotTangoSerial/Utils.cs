/*
 * Provides a shared static logger and assertions that log a failure before throwing.
 */
using System;
using System.Runtime.CompilerServices;

namespace BotTangoSerial
{
    public static class Utils
    {
        public static ILogger Logger = new ConsoleLogger();

        /// <summary>
        /// Synchronized on a static method locks on the type, so calls from the loop thread and
        /// other threads log one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(string msg)
        {
            if (Logger != null)
            {
                Logger.log(msg, SerialTime.Now);
            }
        }

        /// <summary>
        /// Logs first, so the failure is recorded even if the thrown exception is swallowed.
        /// </summary>
        public static void AssertThat(bool assertion, string message="")
        {
            if (!assertion)
            {
                Log("ASSERTION FAILED: " + message);
                throw new System.Exception("Assertion failed: " + message);
            }
        }

        public static void AssertNotNull(object obj)
        {
            if(obj == null)
            {
                Log("ASSERTION FAILED: Cannot be null");
                throw new System.Exception("Cannot be null");
            }
        }
    }
}
