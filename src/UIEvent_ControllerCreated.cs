/*
 * Event carrying the serial controller that was created, stored as given.
 */
using BotTangoSerial;
using JalveVio.Core.Events;

public class UIEvent_ControllerCreated : BaseEvent
{
    public SerialController serialController;

    public UIEvent_ControllerCreated(SerialController serialController)
    {
        this.serialController = serialController;
    }
}
