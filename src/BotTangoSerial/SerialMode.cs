/*
 * The values Config.SerialMode can take; it starts as Normal.
 */
namespace BotTangoSerial
{
    public enum SerialMode
    {
        Normal,
        JustLogging
    }
}
