using BotTangoSerial;

/// <summary>
/// A Dynamixel servo on a driver's bus.
/// </summary>
public class SerialDynamixel : ISerialEffector
{
    public readonly DynamixelHardwareConfiguration configuration;
    public readonly SerialController controller;

    public SerialDynamixel(DynamixelHardwareConfiguration configuration, SerialController controller)
    {
        this.configuration = configuration;
        this.controller = controller;
    }
}
