using System;

namespace JalveVio.Core.Events
{
    /// <summary>
    /// Event class for the Event_AppStart event
    /// This event is cast when the application first starts
    /// Listeners can listen to this event to perform an action at the beginning of app life cycle
    /// 
    /// hook into this by: 
    /// Event_AppStart.onEvent_AppStart += YourFunctionToInvoke;
    /// with your function having the signature: 
    /// public void YourFunctionToInvoke(Event_AppStartArguments arguments){};
    /// unhook by similarly
    /// Event_AppStart.onEvent_AppStart -= YourFunctionToInvoke;
    /// </summary>
    public static class Event_AppStart
    {
        public static Action<Event_AppStartArguments> onEvent_AppStart;

        /// <summary>
        /// Cast this event
        /// All listeners will be invoked
        /// </summary>
        /// <param name="arguments">parameters that will be passed to the invoked listeners</param>
        public static void CastEvent(Event_AppStartArguments arguments)
        {
            // The null check skips the invoke when no listener is hooked; listeners run
            // synchronously on the caller's thread.
            if (onEvent_AppStart != null)
            {
                onEvent_AppStart.Invoke(arguments);
            }
        }
    }

    /// <summary>
    /// Event arguments for the Event_AppStart event, will be passed to all listeners when event is cast
    /// </summary>
    public class Event_AppStartArguments
    {

    }
}
