namespace BotTangoSerial
{
    /// <summary>
    /// An effector as its driver knows it: how it is named there and how it is registered.
    /// </summary>
    public interface ISerialHardwareConfiguration
    {
        string GetIdentifier();
        string GetDescription();
        ICommandIntent GetRegisterCommandIntent();
        ICommandIntent GetDeregisterCommandIntent();
    }
}
