/// <summary>
/// Target that switches an on/off event on or off.
/// </summary>
public class OnOffDriverTarget : IAnimatableDriverTarget
{
    public IAnimatableDriver animatableDriver;
    public bool on;

    public OnOffDriverTarget(IAnimatableDriver animatableDriver, bool on)
    {
        this.animatableDriver = animatableDriver;
        this.on = on;
    }

    public IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    /// <summary>
    /// A match needs the very same driver instance, compared by reference, and the same on state. A
    /// target of any other type never matches.
    /// </summary>
    public bool IsEquivilent(IAnimatableDriverTarget other)
    {
        return other is OnOffDriverTarget onOff && onOff.animatableDriver == animatableDriver && onOff.on == on;
    }
}
