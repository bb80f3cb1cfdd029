using System;
using JalveVio.Core.Events;

/// <summary>
/// The user is to pick a port from the port list; the row clicked calls onIndication with its port.
/// </summary>
public class UIEvent_PortIndicationBegun : BaseEvent
{
    public Action<string> onIndication;

    public UIEvent_PortIndicationBegun(Action<string> onIndication)
    {
        this.onIndication = onIndication;
    }
}
