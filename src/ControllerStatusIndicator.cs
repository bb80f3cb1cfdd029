/*
 * Colours a status indicator for one serial controller. Configure binds the controller and sets
 * the colour at once, without animation, from the comms manager's stored status. After that,
 * status-change events for that controller and Refresh calls update the colour with animation.
 * Events for other controllers are ignored, as are all events until Configure has run.
 */
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;
using BotTangoSerial;

public class ControllerStatusIndicator : StatusIndicator, IEventResponder
{
    private SerialController associatedController = null;


    void Awake()
    {
        // Registration happens in Awake, before Configure, so events can arrive while
        // associatedController is still null; HandleEvent checks for that.
        EventsManager.Instance.RegisterResponder(this, true);
    }

    void OnDestroy()
    {
        if(EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }


    public void HandleEvent(BaseEvent baseEvent)
    {
        UIEvent_ControllerStatusChanged controllerStatusEvent = baseEvent as UIEvent_ControllerStatusChanged;
        if(controllerStatusEvent != null)
        {
            if(associatedController != null && controllerStatusEvent.serialController == associatedController)
            {
                UpdateStatus(controllerStatusEvent.status);
            }
        }
    }

    public void Configure(SerialController controller)
    {
        associatedController = controller;
        UpdateStatusNonAnimated(ContollerStatusIndicatorColor.GetColorForStatus(SerialCommsManager.Instance.controllerMetaData[controller].Status));
    }

    public void UpdateStatus(SerialControllerStatus controllerStatus)
    {
        UpdateStatus(ContollerStatusIndicatorColor.GetColorForStatus(controllerStatus), true);
    }

    public override void Refresh()
    {
        if(associatedController == null)
            return;

        UpdateStatus(ContollerStatusIndicatorColor.GetColorForStatus(SerialCommsManager.Instance.controllerMetaData[associatedController].Status), true);
    }
}
