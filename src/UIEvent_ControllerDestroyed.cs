/*
 * Event carrying the serial controller that was destroyed, stored as given.
 */
using BotTangoSerial;
using JalveVio.Core.Events;

public class UIEvent_ControllerDestroyed : BaseEvent
{
    public SerialController serialController;

    public UIEvent_ControllerDestroyed(SerialController serialController)
    {
        this.serialController = serialController;
    }
}
