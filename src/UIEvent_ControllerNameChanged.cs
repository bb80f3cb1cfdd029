/*
 * Carries the renamed controller together with its name string, both stored unchanged from the
 * constructor arguments.
 */
using BotTangoSerial;
using JalveVio.Core.Events;

/// <summary>
/// A driver was renamed.
/// </summary>
public class UIEvent_ControllerNameChanged : BaseEvent
{
    public SerialController controller;
    public string Name;

    public UIEvent_ControllerNameChanged(SerialController controller, string Name)
    {
        this.controller = controller;
        this.Name = Name;
    }
}
