/*
 * A sink for log lines stamped with a time; ConsoleLogger implements it.
 */
namespace BotTangoSerial
{
    public interface ILogger
    {
        void log(string msg, long time);
    }
}
