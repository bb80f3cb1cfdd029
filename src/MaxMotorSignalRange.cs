/// <summary>
/// The widest signal range a driver's motors accept, chosen in the curve handling menu.
/// </summary>
public enum MaxMotorSignalRange
{
    Standard,
    Extended
}
