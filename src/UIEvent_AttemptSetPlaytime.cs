using JalveVio.Core.Events;

/// <summary>
/// Asks the animation player to move the play time of the selected clip (in ms, or as a frame),
/// then to play or record from there when asked.
/// </summary>
public class UIEvent_AttemptSetPlaytime : BaseEvent
{
    public long playtime;
    public bool timeIsInMS;
    public bool playOnComplete;
    public bool recordOnComplete;
    public bool playAudioPreview = true;
    public bool isAPICalled;

    public UIEvent_AttemptSetPlaytime(long playtime, bool timeIsInMS)
    {
        this.playtime = playtime;
        this.timeIsInMS = timeIsInMS;
    }
}
