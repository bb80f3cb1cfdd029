/// <summary>
/// Something the user can select on the animation timeline.
/// </summary>
public interface ISelectable
{
}
