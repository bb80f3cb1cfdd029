/// <summary>
/// How curve values are written: integers scaled by the driver's int max (Default, also called
/// Percent), the effector's own signal units (Signal), or 32 bit floats.
/// </summary>
public enum DriverSignalPrecision
{
    Default,
    Percent = Default,
    Signal,
    Float_32
}
