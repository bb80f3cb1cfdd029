using JalveVio.Core.Events;

/// <summary>
/// Sent when an empty project is started instead of a file being opened.
/// </summary>
public class UIEvent_NewProjectLoaded : BaseEvent
{
}
