/// <summary>
/// A value an animation drives an effector toward.
/// </summary>
public interface IAnimatableDriverTarget
{
}
