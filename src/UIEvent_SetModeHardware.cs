using JalveVio.Core.Events;

/// <summary>
/// The studio switches to its Hardware mode.
/// </summary>
public class UIEvent_SetModeHardware : BaseEvent
{
}
