namespace BotTangoSerial
{
    /// <summary>
    /// A command intent as export sees it: something that will produce the driver's packets.
    /// </summary>
    public interface IFutureCommandIntent
    {
        IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS);
    }
}
