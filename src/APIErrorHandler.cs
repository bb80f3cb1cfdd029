/*
 * Answers any request it is given with a status, reason phrase and JSON body fixed at construction
 * (404 by default, with an empty body when none is given).
 */
using Newtonsoft.Json.Linq;
using System.Net;
using JalveVio.Bottango.Articulation;

public class APIErrorHandler : APIRequestHandlerBase
{
    private readonly int _statusCode;
    private readonly string _statusDescription;
    private readonly JObject _responseData;

    public APIErrorHandler(int statusCode = 404,
                          string statusDescription = null,
                          JObject responseData = null)
    {
        _statusCode = statusCode;
        _statusDescription = statusDescription;
        _responseData = responseData;
    }

    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        SendResponse(context, _responseData, _statusCode, _statusDescription);
        // Returning null means no follow-up action runs on the main thread.
        return null;
    }
}
