using JalveVio.Core.Events;

/// <summary>
/// The REST API server started (live) or stopped.
/// </summary>
public class UIEvent_APIServerLiveChanged : BaseEvent
{
    public bool isLive;

    public UIEvent_APIServerLiveChanged(bool isLive)
    {
        this.isLive = isLive;
    }
}
