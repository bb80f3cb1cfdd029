using BotTangoSerial;

/// <summary>
/// A media track played on hardware through a driver.
/// </summary>
public abstract class BotMediaEffector : IHardwareEffector
{
    public abstract string GetName();
    public abstract string GetSerialIdentifier();
    public abstract ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target);
    public abstract void RegisterWithSerialController(SerialController controller);
    public abstract void DeregisterWithSerialController();
}
