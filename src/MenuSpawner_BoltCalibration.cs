/*
 * Passes every event to the base spawner first. On a show event, it opens the bolt calibration
 * menu for the event's motor; on the hide event, it closes the menu.
 */
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using UnityEngine;

public class MenuSpawner_BoltCalibration : BaseMenuSpawner
{
    public override void HandleEvent(BaseEvent baseEvent)
    {
        base.HandleEvent(baseEvent);
        if(baseEvent is UIEvent_ShowBoltCalibration boltCalibrationEvent)
        {
            Show();            

            BoltCalibrationMenu menu = clone.GetComponent<BoltCalibrationMenu>();

            menu.Configure(boltCalibrationEvent.motor);
        }
        else if(baseEvent is UIEvent_HideBoltCalibration)
        {
            Hide();
        }
        
    }
}
