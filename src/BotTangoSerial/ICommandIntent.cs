namespace BotTangoSerial
{
    /// <summary>
    /// Something the studio wants a driver to do: it produces packets until its transmit is
    /// complete, and consumes the replies until its receive is complete.
    /// </summary>
    public interface ICommandIntent : IFutureCommandIntent
    {
        string UniqueCommandID { get; }
        bool IsTxComplete { get; }
        bool IsRxComplete { get; }
        bool BlockStartNewCommandUntilComplete();
        bool HandleResponse(object response, ISerialControllerCallbacks callbacks);
    }
}
