/*
 * A row for one port name. It shows which started driver, if any, is using the port, along with
 * that driver's status and name, and updates these from status, rename and undo events. During a
 * port indication, clicking the row passes its port name to the callback from the begin event. The
 * end event picks the row's animation based on whether it was clicked.
 */
using UnityEngine;
using BotTangoSerial;
using TMPro;
using JalveVio.Core.Transitionable;
using JalveVio.Bottango.UI;


public class HardwareMenuPortCell : MonoBehaviour, JalveVio.Core.Events.IEventResponder
{
    /// <summary>
    /// Overwritten by Configure, which is what the rows built at runtime rely on.
    /// </summary>
    [SerializeField] private string portName;
    [SerializeField] private TextMeshProUGUI portNameText;
    [SerializeField] private GameObject connectedDriverParent;
    [SerializeField] private TextMeshProUGUI connectedDriverText;
    [SerializeField] private ControllerStatusIndicator statusIndicator;
    [SerializeField] private TransitionableObject indcationAnimation;
    
    /// <summary>
    /// Non-null only between an indication's begin and end, which limits when clicks take effect.
    /// </summary>
    private System.Action<string> onIndication;
    /// <summary>
    /// Set by a click during an indication and cleared when that indication ends.
    /// </summary>
    private bool clicked;
    
    /// <summary>
    /// The driver shown on this row, or null when none is using the port.
    /// </summary>
    private SerialController associatedController;

    private void Awake()
    {
        JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, true);
    }

    private void OnEnable()
    {
        // Refreshes the indicator when the row becomes visible again.
        statusIndicator.Refresh();
    }

    private void OnDestroy()
    {
        if (JalveVio.Core.Events.EventsManager.Instance != null)
        {
            JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void Configure(string portName)
    {
        this.portName = portName;
        portNameText.text = portName;

        // May be null, in which case the driver section is hidden.
        associatedController = SerialCommsManager.Instance.GetControllerForPortName(portName);

        if(associatedController != null)
        {
            connectedDriverParent.gameObject.SetActive(true);
            connectedDriverText.text = SerialCommsManager.Instance.controllerMetaData[associatedController].Name;
            statusIndicator.Configure(associatedController);
        }
        else
        {
            connectedDriverParent.gameObject.SetActive(false);
        }
    }

    public void HandleEvent(JalveVio.Core.Events.BaseEvent baseEvent)
    {
        if(baseEvent is UIEvent_ControllerStatusChanged statusEvent)
        {
            // A driver claims this row when its last opened port matches and it is started. The
            // name is written only when the row first appears; later renames arrive through name
            // and undo events.
            if (SerialCommsManager.Instance.controllerMetaData[statusEvent.serialController].LastOpenedPort == portName && statusEvent.serialController.IsStarted)
            {
                if(!connectedDriverParent.gameObject.activeSelf)
                {
                    connectedDriverParent.gameObject.SetActive(true);
                    connectedDriverText.text = SerialCommsManager.Instance.controllerMetaData[statusEvent.serialController].Name;
                }

                statusIndicator.Configure(statusEvent.serialController);
                associatedController = statusEvent.serialController;
            }
            else if(associatedController != null && associatedController == statusEvent.serialController && !associatedController.IsStarted)
            {
                // The row's driver has stopped, so it gives up the port and hides the driver
                // section.
                associatedController = null;
                connectedDriverParent.gameObject.SetActive(false);
            }

        }
        else if(baseEvent is UIEvent_ControllerNameChanged nameEvent)
        {
            // Only a rename of this row's driver updates the text.
            if(nameEvent.controller == associatedController)
            {
                connectedDriverText.text = nameEvent.Name;
            }
        }
        else if(baseEvent is UIEvent_UndoStackChanged undoEvent)
        {
            // Undo and redo of a rename of this row's driver show the name it goes back to.
            if (undoEvent.commandState is SerialControllerNameChangedCommandState nameState && nameState.controller == associatedController)
            {
                if (undoEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Apply)
                {
                    connectedDriverText.text = nameState.newName;
                }
                else if (undoEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Revert)
                {
                    connectedDriverText.text = nameState.oldName;
                }
            }
        }
        else if(baseEvent is UIEvent_PortIndicationBegun beginEvent)
        {
            ShowIndication(beginEvent.onIndication);
        }
        else if(baseEvent is UIEvent_PortIndicationEnd endEvent)
        {
            // Clearing the callback first means a click after the end does nothing.
            indcationAnimation.IgnoreNextSetInactive();
            indcationAnimation.Hide();
            onIndication = null;
            if (clicked)
            {
                // The clicked row plays "SetAsIndicated"; every other row plays
                // "ReturnFromIndication".
                indcationAnimation.TransitionTo("SetAsIndicated");
                clicked = false;
            }
            else
            {
                indcationAnimation.TransitionTo("ReturnFromIndication");
            }            
        }
    }

    public void HandleClick()
    {
        // Clicks outside an indication are ignored.
        if(onIndication != null)
        {
            clicked = true;
            // clicked stays true until the end event reads it, even if the callback ends the
            // indication at once.
            onIndication.Invoke(portName);
        }
    }

    public void ShowIndication(System.Action<string> onIndicationAction)
    {
        // Also called by the list for rows created mid-indication, so they get the same callback
        // as existing rows.
        onIndication = onIndicationAction;
        indcationAnimation.TransitionTo("BeginIndication");
    }
}
