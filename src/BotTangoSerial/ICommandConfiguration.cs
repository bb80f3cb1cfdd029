/*
 * The limits each driver's command configuration supplies: the instant-only send rate and the
 * longest packet.
 */
namespace BotTangoSerial
{
    public interface ICommandConfiguration
    {
        int InstantOnlyTargetHz { get; }
        int MaxCommandLength { get; }
    }
}
