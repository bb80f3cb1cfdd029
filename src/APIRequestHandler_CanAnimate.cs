/*
 * Answers with 200 and a body like {"canAnimate": true} when the events dispatcher is in Animate
 * mode, and false otherwise; no follow-up action is returned.
 */
using BotTangoSerial;
using Newtonsoft.Json.Linq;
using System.Net;
using JalveVio.Bottango.UI;

public class APIRequestHandler_CanAnimate : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        bool canAnimate = EventsDispatcherManager.Instance.GetCurrentMode() == EventsDispatcherManager.Mode.Animate;
        
        Utils.Log($"Received Request: Can Animate. Response: {canAnimate}");

        JObject responseData = new JObject();
        responseData.Add("canAnimate", canAnimate);

        SendResponse(context, responseData, 200);
        return null;
    }
}
