/// <summary>
/// Something an animation can move: a part, known to the animation through its driver.
/// </summary>
public interface IAnimatable
{
    IAnimatableDriver GetAnimatableDriver();
}
