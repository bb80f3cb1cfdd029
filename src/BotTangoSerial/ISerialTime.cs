namespace BotTangoSerial
{
    /// <summary>
    /// A source of the millisecond clock SerialTime reads.
    /// </summary>
    interface ISerialTime
    {
        long Now { get; }
    }
}
