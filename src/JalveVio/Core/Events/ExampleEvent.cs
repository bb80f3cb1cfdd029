using System;

namespace JalveVio.Core.Events
{
    /// <summary>
    /// ExampleEvent class to illustrate how to use Event's with the JalveVio.Core.Events methodology
    /// 
    /// hook into an event by: 
    /// EventClass.onEvent_Name += YourFunctionToInvoke;
    /// with your function having the signature: 
    /// public void YourFunctionToInvoke(Event_NameArguments arguments){};
    /// unhook by similarly
    /// EventClass.onEvent_Name -= YourFunctionToInvoke;
    /// </summary>
    public static class ExampleEvent
    {
        /// <summary>
        /// A public static delegate field: any code can reassign it, not only add or remove its own
        /// handler.
        /// </summary>
        public static Action<ExampleEventArguments> onExampleEvent;

        public static void CastEvent(ExampleEventArguments arguments)
        {
            // Nothing happens when no listener is hooked; otherwise every listener runs in order
            // on the calling thread.
            if (onExampleEvent != null)
            {
                onExampleEvent.Invoke(arguments);
            }
        }
    }

    /// <summary>
    /// Event arguments for the ExampleEvent event, includes all values that will be passed on invocation
    /// </summary>
    public class ExampleEventArguments
    {
        public int myArg1;
        public int myArg2;
    }
}
