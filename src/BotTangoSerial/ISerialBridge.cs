namespace BotTangoSerial
{
    /// <summary>
    /// One open link to a driver: sends packets and reads reply lines.
    /// </summary>
    public interface ISerialBridge
    {
        string PortName { get; }
        bool IsOpen { get; }
        bool Blocked { get; }
        bool SendCommand(IExecutableCommand command);
        bool SendStopCommand(IExecutableCommand command);
        object Read();
        void ClearIncomingBuffer();
        void ClosePort();
    }
}
