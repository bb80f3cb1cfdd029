using JalveVio.Core.Events;

/// <summary>
/// The studio switches to its Animate mode.
/// </summary>
public class UIEvent_SetModeAnimate : BaseEvent
{
}
