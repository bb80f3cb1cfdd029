/*
 * Event carrying the one log message it was built with.
 */
using JalveVio.Core.Events;

public class UIEvent_LogUpdated : BaseEvent
{
    public LogMessage newMessage;

    public UIEvent_LogUpdated(LogMessage newMessage)
    {
        this.newMessage = newMessage;
    }
}
