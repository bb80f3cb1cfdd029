using JalveVio.Core.Events;

/// <summary>
/// The studio switches to its Media mode.
/// </summary>
public class UIEvent_SetModeMedia : BaseEvent
{
}
