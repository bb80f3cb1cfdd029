using JalveVio.Core.Events;

/// <summary>
/// Sent before a project file is read: whatever belongs to the open project is let go.
/// </summary>
public class UIEvent_ClearForFileOpening : BaseEvent
{
}
