using JalveVio.Core.Events;

/// <summary>
/// The studio switched to its animate mode.
/// </summary>
public class UIEvent_SetModeAnimate : BaseEvent
{
}
