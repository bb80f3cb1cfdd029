using JalveVio.Core.Events;

/// <summary>
/// The studio switched to its hardware mode.
/// </summary>
public class UIEvent_SetModeHardware : BaseEvent
{
}
