/// <summary>
/// Where a driver should be at one time, as post-processing computed it.
/// </summary>
public class CurveGenerationSample
{
    public long timeInMS;
    public IAnimatableDriverTarget driverTarget;

    public CurveGenerationSample(long timeInMS, IAnimatableDriverTarget driverTarget)
    {
        this.timeInMS = timeInMS;
        this.driverTarget = driverTarget;
    }
}
