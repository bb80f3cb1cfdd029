/*
 * Stops output on request: the handler answers 202 Accepted and returns a StopRequest, whose
 * Excecute calls SerialCommsManager.SetLive(false).
 */
using BotTangoSerial;
using System.Net;

public class APIRequestHandler_Stop : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        Utils.Log("Received Request: Stop");
        SendResponse(context, null, (int)HttpStatusCode.Accepted);
        return new StopRequest();
    }
}

public class StopRequest : IAPIRequestAction
{
    public void Excecute()
    {
        SerialCommsManager.Instance.SetLive(false);
    }
}
