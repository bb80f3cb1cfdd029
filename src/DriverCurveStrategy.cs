/// <summary>
/// Upload sends each curve whole ahead of time; JITInstant streams evaluated values as the curve
/// plays; Precached curves are already on the driver.
/// </summary>
public enum DriverCurveStrategy
{
    Upload,
    JITInstant,
    Precached
}
