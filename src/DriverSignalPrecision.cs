/// <summary>
/// How curve values are written: scaled integers (Percent), the effector's own signal units
/// (Signal), or 32 bit floats.
/// </summary>
public enum DriverSignalPrecision
{
    Default,
    Percent,
    Signal,
    Float_32
}
