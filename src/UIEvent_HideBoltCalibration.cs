using JalveVio.Core.Events;

/// <summary>
/// The kit calibration menu closes.
/// </summary>
public class UIEvent_HideBoltCalibration : BaseEvent
{
}
