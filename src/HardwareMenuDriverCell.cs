/*
 * Shows one serial controller as a cell in the hardware menu list, with its name, a status
 * indicator and a selected or unselected highlight. It registers for events in Awake and
 * unregisters in OnDestroy. Between those, it keeps the label current from name-change events and
 * from undo or redo of name-change commands, and it keeps the highlight current from
 * controller-selected events. A click broadcasts a controller-selected event for this cell's
 * controller. Configure must run first, because every event check compares against the stored
 * controller.
 */
using BotTangoSerial;
using TMPro;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.Transitionable;
using UnityEngine;
using UnityEngine.UI;

public class HardwareMenuDriverCell : MonoBehaviour, IEventResponder
{
    public TransitionableObject selectedTransition;
    public TextMeshProUGUI controllerName;
    public ControllerStatusIndicator controllerStatusIndicator;

    private bool selected = false;
    SerialController serialController;
    /// <summary>
    /// Stays false until this cell has received a controller-selected event; until then HandleClick
    /// treats the default controller as already selected.
    /// </summary>
    bool initialBuild = false;

    void Awake()
    {
        EventsManager.Instance.RegisterResponder(this);
    }

    private void OnEnable()
    {
        controllerStatusIndicator.Refresh();
    }

    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void Configure(SerialController controller)
    {
        serialController = controller;
        // The controller must already have an entry in controllerMetaData, or this lookup fails.
        controllerName.text = SerialCommsManager.Instance.controllerMetaData[serialController].Name;
        controllerStatusIndicator.Configure(controller);

        // Each Configure resets the cell to unselected, and a later selection event highlights it
        // again.
        selectedTransition.TransitionTo("unselected", false);
        selected = false;
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ControllerNameChanged)
        {
            UIEvent_ControllerNameChanged typedEvent = baseEvent as UIEvent_ControllerNameChanged;
            if (typedEvent.controller == serialController)
            {
                controllerName.text = typedEvent.Name;
            }
        }
        else if (baseEvent is UIEvent_ControllerSelected)
        {
            UIEvent_ControllerSelected typedEvent = baseEvent as UIEvent_ControllerSelected;
            //we're the selected driver cell
            if (typedEvent.controller == serialController && !selected)
            {
                SetSelected(true);
            }
            else if (typedEvent.controller != serialController && selected)
            {
                SetSelected(false);
            }
            // From now on, HandleClick compares against the last sent selection event instead of
            // the default controller.
            initialBuild = true;
        }
        else if (baseEvent is UIEvent_UndoStackChanged)
        {
            UIEvent_UndoStackChanged typedEvent = baseEvent as UIEvent_UndoStackChanged;
            // Only name-change commands for this cell's controller matter: Apply shows the new
            // name and Revert restores the old one.
            if(typedEvent.commandState is SerialControllerNameChangedCommandState &&
                (typedEvent.commandState as SerialControllerNameChangedCommandState).controller == serialController)
            {
                if (typedEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Apply)
                {
                    controllerName.text = (typedEvent.commandState as SerialControllerNameChangedCommandState).newName;
                }
                else if (typedEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Revert)
                {
                    controllerName.text = (typedEvent.commandState as SerialControllerNameChangedCommandState).oldName;
                }
            }
        }
    }

    public void HandleClick()
    {
        UIEvent_ControllerSelected lastSelectedEvent = EventsManager.Instance.GetLastSentEvent<UIEvent_ControllerSelected>();

        // Once a selection has been seen, a click sends an event only if this controller differs
        // from the last one selected, so clicking the current selection does nothing.
        if (lastSelectedEvent != null && initialBuild)
        {
            if (lastSelectedEvent.controller != serialController)
            {
                EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(serialController));
            }
        }
        else if(serialController != SerialCommsManager.Instance.GetDefaultController())
        {
            EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(serialController));
        }
    }

    public void SetSelected(bool shouldBeSelected)
    {
        if (shouldBeSelected)
        {
            selectedTransition.TransitionTo("selected");
            selected = true;
        }
        else
        {
            selectedTransition.TransitionTo("unselected");
            selected = false;
        }

    }  
}
