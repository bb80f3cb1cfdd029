using JalveVio.Core.Events;

/// <summary>
/// The port picking began by UIEvent_PortIndicationBegun is over.
/// </summary>
public class UIEvent_PortIndicationEnd : BaseEvent
{
}
