/*
 * Event describing one change to the undo history and the command state it involved.
 */
using JalveVio.Core.Events;

public class UIEvent_UndoStackChanged : BaseEvent
{
    /// <summary>
    /// Pushed marks a registration, Apply a redo, Revert an undo, and Invalidated the clearing of
    /// both stacks, sent with a null command state.
    /// </summary>
    public enum StackChangeType
    {
        Pushed,
        Apply,
        Revert,
        Invalidated
    }

    public ICommandState commandState;
    public StackChangeType stackChangeType;

    public UIEvent_UndoStackChanged(ICommandState commandState, StackChangeType stackChangeType)
    {
        this.commandState = commandState;
        this.stackChangeType = stackChangeType;
    }
}
