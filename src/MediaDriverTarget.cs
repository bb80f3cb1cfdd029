/// <summary>
/// Target that plays a media effector's media from the given time into it.
/// </summary>
public class MediaDriverTarget : IAnimatableDriverTarget
{
    public IAnimatableDriver animatableDriver;
    public long timeFromStart;

    public MediaDriverTarget(IAnimatableDriver animatableDriver, long timeFromStart)
    {
        this.animatableDriver = animatableDriver;
        this.timeFromStart = timeFromStart;
    }

    public IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    public bool IsEquivilent(IAnimatableDriverTarget other)
    {
        return other is MediaDriverTarget media && media.animatableDriver == animatableDriver && media.timeFromStart == timeFromStart;
    }
}
