/*
 * Implemented by anything that takes events from the EventsManager.
 */
namespace JalveVio.Core.Events
{
    public interface IEventResponder
    {
        void HandleEvent(BaseEvent baseEvent);
    }
}
