using System;
using System.Collections.Generic;
using JalveVio.Core.Events;
using UnityEngine;

namespace JalveVio.Bottango.UI
{
    /// <summary>
    /// A field bound to a setting of type T. It shows what the getter reads; an edit is written
    /// through the setter and recorded for undo (the command state is made before the change, so it
    /// holds the old value, and given the value read back after it), then the focus-end handlers run.
    /// Undo and redo of its own edits show the setting again. While paused (its panel moving to
    /// another driver) it takes no edit.
    /// </summary>
    public abstract class StudioInputField<T> : MonoBehaviour, IEventResponder
    {
        public string text = string.Empty;
        public bool paused;

        public event Action OnFocusEnd;

        private Func<T> getter;
        private Action<T> setter;
        private Func<ICommandState> makeCommandState;
        private Action<ICommandState, T> setNewValue;
        private readonly List<ICommandState> recordedEdits = new List<ICommandState>();

        private void Awake()
        {
            EventsManager.Instance.RegisterResponder(this, true);
        }

        private void OnDestroy()
        {
            if (EventsManager.Instance != null)
            {
                EventsManager.Instance.RegisterResponder(this, false);
            }
        }

        public void Configure(Func<T> getter, Action<T> setter, Func<ICommandState> makeCommandState, Action<ICommandState, T> setNewValue)
        {
            this.getter = getter;
            this.setter = setter;
            this.makeCommandState = makeCommandState;
            this.setNewValue = setNewValue;
            ShowValue();
        }

        /// <summary>
        /// Unbinds the field and drops its focus-end handlers.
        /// </summary>
        public void Clear()
        {
            getter = null;
            setter = null;
            makeCommandState = null;
            setNewValue = null;
            OnFocusEnd = null;
            text = string.Empty;
        }

        /// <summary>
        /// The edit the input delivers when the user leaves the field. Text that does not read as a
        /// value, or the value already set, changes nothing; focus ends either way. A null command
        /// state records no undo.
        /// </summary>
        public void HandleEndEdit(string input)
        {
            if (paused || getter == null)
            {
                return;
            }
            if (TryRead(input, out T value) && !Equals(value, getter()))
            {
                ICommandState commandState = makeCommandState();
                setter(value);
                if (commandState != null)
                {
                    setNewValue(commandState, getter());
                    recordedEdits.Add(commandState);
                    StudioUndo.Instance.RegisterCommandState(commandState);
                }
            }
            ShowValue();
            OnFocusEnd?.Invoke();
        }

        public void HandleEvent(BaseEvent baseEvent)
        {
            if (baseEvent is UIEvent_UndoStackChanged undoStackChanged && undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Pushed
                && recordedEdits.Contains(undoStackChanged.commandState))
            {
                ShowValue();
            }
        }

        private void ShowValue()
        {
            if (getter != null)
            {
                text = getter().ToString();
            }
        }

        protected abstract bool TryRead(string input, out T value);
    }
}
