/*
 * Shows the hardware menu on the hardware mode event, hides it on the configure, animate and media
 * mode events, and always passes the event on to the base handler afterwards.
 */
using UnityEngine;
using BotTangoSerial;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.UI;

public class HardwareMenuSpawner : BaseMenuSpawner
{
    public override void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_SetModeHardware)
        {
            Show(true);
        }
        else if (baseEvent is UIEvent_SetModeConfigure ||
            baseEvent is UIEvent_SetModeAnimate ||
            baseEvent is UIEvent_SetModeMedia)
        {
            Hide(true);
        }
        base.HandleEvent(baseEvent);

    }
}
