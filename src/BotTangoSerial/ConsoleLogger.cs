using System;

namespace BotTangoSerial
{
    /// <summary>
    /// Writes to the studio's log once a LogManager exists (which echoes to the console), and
    /// straight to the console before that.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void log(string msg, long time)
        {
            LogManager logManager = LogManager.Instance;
            if (logManager != null)
            {
                logManager.Log(msg, time);
            }
            else
            {
                Console.WriteLine($"[{time}] {msg}");
            }
        }
    }
}
