using BotTangoSerial;

/// <summary>
/// Anything a driver moves or fires: known to its driver by a serial identifier, and described
/// to it by a hardware configuration.
/// </summary>
public interface IHardwareEffector
{
    string GetSerialIdentifier();
    ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target);
    void RegisterWithSerialController(SerialController controller);
    void DeregisterWithSerialController();
}
