/*
 * Keeps a linear history of command states in two stacks. Registering pushes onto the undo stack,
 * Undo reverts the newest entry and moves it to the redo stack, and Redo applies it again and
 * moves it back. Every move sends a UIEvent_UndoStackChanged naming the entry and the kind of
 * move, and clearing or loading a project empties both stacks.
 */
using System.Collections.Generic;
using JalveVio.Core.Events;
using UnityEngine;

/// <summary>
/// The undo and redo stacks. A registered change is already applied; undo reverts the newest one
/// and redo applies it again. Each step is announced with a UIEvent_UndoStackChanged.
/// </summary>
public class StudioUndo : MonoBehaviour, IEventResponder
{
    private static StudioUndo _instance;
    public static StudioUndo Instance
    {
        get
        {
            // Looked up lazily in the scene; while none exists this stays null and the search runs
            // again on every access.
            if (_instance == null)
            {
                _instance = FindObjectOfType<StudioUndo>();
            }
            return _instance;
        }
    }

    private readonly Stack<ICommandState> undoStack = new Stack<ICommandState>();
    private readonly Stack<ICommandState> redoStack = new Stack<ICommandState>();

    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    private void OnDestroy()
    {
        // When the events manager instance is null, unregistering is skipped rather than called on
        // null.
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void RegisterCommandState(ICommandState commandState)
    {
        undoStack.Push(commandState);
        // A new change drops the redo entries: after undoing A and registering B, Redo can no
        // longer bring back A.
        redoStack.Clear();
        EventsManager.Instance.SendEvent(new UIEvent_UndoStackChanged(commandState, UIEvent_UndoStackChanged.StackChangeType.Pushed));
    }

    public void Undo()
    {
        if (undoStack.Count == 0)
        {
            // With nothing to undo, nothing changes and no event is sent.
            return;
        }
        ICommandState commandState = undoStack.Pop();
        commandState.Revert();
        redoStack.Push(commandState);
        EventsManager.Instance.SendEvent(new UIEvent_UndoStackChanged(commandState, UIEvent_UndoStackChanged.StackChangeType.Revert));
    }

    public void Redo()
    {
        if (redoStack.Count == 0)
        {
            return;
        }
        ICommandState commandState = redoStack.Pop();
        commandState.Apply();
        undoStack.Push(commandState);
        EventsManager.Instance.SendEvent(new UIEvent_UndoStackChanged(commandState, UIEvent_UndoStackChanged.StackChangeType.Apply));
    }

    /// <summary>
    /// A new or opened project has nothing to undo.
    /// </summary>
    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening || baseEvent is UIEvent_NewProjectLoaded)
        {
            undoStack.Clear();
            redoStack.Clear();
            EventsManager.Instance.SendEvent(new UIEvent_UndoStackChanged(null, UIEvent_UndoStackChanged.StackChangeType.Invalidated));
        }
    }
}
