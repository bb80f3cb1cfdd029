/// <summary>
/// A value an animation drives an effector toward.
/// </summary>
public interface IAnimatableDriverTarget
{
    IAnimatableDriver GetAnimatableDriver();

    /// <summary>
    /// True when the other target drives the same driver to the same value.
    /// </summary>
    bool IsEquivilent(IAnimatableDriverTarget other);
}
