using BotTangoSerial;
using JalveVio.Core.Events;

/// <summary>
/// The hardware menu now shows this driver.
/// </summary>
public class UIEvent_ControllerSelected : BaseEvent
{
    public SerialController controller;

    public UIEvent_ControllerSelected(SerialController controller)
    {
        this.controller = controller;
    }
}
