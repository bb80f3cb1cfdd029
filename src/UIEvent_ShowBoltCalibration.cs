using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;

/// <summary>
/// Asks for the kit calibration menu for this servo.
/// </summary>
public class UIEvent_ShowBoltCalibration : BaseEvent
{
    public Motor motor;

    public UIEvent_ShowBoltCalibration(Motor motor)
    {
        this.motor = motor;
    }
}
