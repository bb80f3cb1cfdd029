using JalveVio.Core.Events;

/// <summary>
/// The studio switches to its Configure mode.
/// </summary>
public class UIEvent_SetModeConfigure : BaseEvent
{
}
