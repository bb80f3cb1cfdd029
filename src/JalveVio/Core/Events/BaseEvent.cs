namespace JalveVio.Core.Events
{
    /// <summary>
    /// An event sent through the EventsManager to every registered responder.
    /// </summary>
    public abstract class BaseEvent
    {
    }
}
