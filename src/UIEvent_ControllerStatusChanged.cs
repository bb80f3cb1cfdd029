/*
 * Event pairing a serial controller with a status value; the constructor stores both as given for
 * listeners to read.
 */
using BotTangoSerial;
using JalveVio.Core.Events;

public class UIEvent_ControllerStatusChanged : BaseEvent
{
    public SerialController serialController;
    public SerialControllerStatus status;

    public UIEvent_ControllerStatusChanged(SerialController serialController, SerialControllerStatus status)
    {
        this.serialController = serialController;
        this.status = status;
    }
}
