/// <summary>
/// A Dynamixel needs no registration beyond switching its torque on.
/// </summary>
public class CommandIntent_RegisterDynamixel : CommandIntent_ToggleTorque
{
    public CommandIntent_RegisterDynamixel(DynamixelHardwareConfiguration configuration) : base(configuration, true)
    {
    }
}
