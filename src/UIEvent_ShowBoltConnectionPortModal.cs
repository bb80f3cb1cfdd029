using JalveVio.Core.Events;

/// <summary>
/// Asks for the modal where a kit project's driver port is picked.
/// </summary>
public class UIEvent_ShowBoltConnectionPortModal : BaseEvent
{
}
