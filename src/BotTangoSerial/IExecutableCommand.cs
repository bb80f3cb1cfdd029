namespace BotTangoSerial
{
    /// <summary>
    /// One packet ready for a bridge, and the intent that made it and owns its replies.
    /// </summary>
    public interface IExecutableCommand
    {
        string Name { get; }
        string Dump { get; }
        ICommandIntent OriginatingIntent { get; }
        SerialController ChildController { get; }
        void MakeRelay(SerialController childController);
    }
}
