/*
 * Event carrying a single live flag, true or false.
 */
using JalveVio.Core.Events;

public class UIEvent_MasterLiveStateChanged : BaseEvent
{
    public bool isLive;

    public UIEvent_MasterLiveStateChanged(bool isLive)
    {
        this.isLive = isLive;
    }
}
