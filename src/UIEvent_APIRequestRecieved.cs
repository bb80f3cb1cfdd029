using JalveVio.Core.Events;

/// <summary>
/// The REST API server answered a request, and any action it asked for has run.
/// </summary>
public class UIEvent_APIRequestRecieved : BaseEvent
{
}
