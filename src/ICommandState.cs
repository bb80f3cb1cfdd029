/// <summary>
/// One undoable change: it holds the value before and after, and puts either back.
/// </summary>
public interface ICommandState
{
    void Apply();
    void Revert();
}
