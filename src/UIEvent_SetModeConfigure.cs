using JalveVio.Core.Events;

/// <summary>
/// The studio switched to its configure mode.
/// </summary>
public class UIEvent_SetModeConfigure : BaseEvent
{
}
