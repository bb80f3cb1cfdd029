using JalveVio.Core.Events;

/// <summary>
/// The studio switched to its media mode.
/// </summary>
public class UIEvent_SetModeMedia : BaseEvent
{
}
