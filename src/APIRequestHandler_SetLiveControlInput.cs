/*
 * Accepts a value for a live control input fed by the REST API, identified by a string. The
 * handler only validates the body: it needs an "identifier" string and a "value" from 0 to 1. It
 * then answers 202 Accepted and returns a ControlInputChangeRequest. Applying the value is left to
 * that object's Excecute, which hands the value to every matching REST API input binding in the
 * active control scheme.
 */
using BotTangoSerial;
using Newtonsoft.Json.Linq;
using System.Net;
using JalveVio.Bottango;

public class APIRequestHandler_SetLiveControlInput : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        JObject requestData = null;
        if (context.Request.HasEntityBody)
        {
            requestData = GetRequestData(context.Request);
        }
        // Unlike the export handler, a missing body is an error here, and it gets a 400 rather
        // than a 422.
        if (requestData == null)
        {
            Utils.Log($"Received Request: Set Input. Response: Error - Missing request data");
            SendResponse(context, null, (int)HttpStatusCode.BadRequest, "Missing request data");
            return null;
        }

        JToken identifierToken = null;
        string identifier = null;
        if (requestData.TryGetValue("identifier", out identifierToken))
        {
            try
            {
                identifier = identifierToken.ToObject<string>();
            }
            catch
            {
                Utils.Log($"Received Request: Set Input. Response: Error - Invalid identifier format");
                SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Input identifier not given as a string");
                return null;
            }
        }
        // This covers both an absent key and a JSON null, which ToObject turns into a null string.
        if (identifier == null)
        {
            Utils.Log($"Received Request: Set Input. Response: Error - Missing identifier");
            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "request has no identifier.");
            return null;
        }

        JToken valueToken = null;
        float? value = null;
        if (requestData.TryGetValue("value", out valueToken))
        {
            try
            {
                value = valueToken.ToObject<float>();
            }
            catch
            {
                Utils.Log($"Received Request: Set Input. Response: Error - Invalid value format");
                SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Input value not given as a parsable float");
                return null;
            }
        }
        // value stays null only when the key is absent, since a successful ToObject<float> always
        // gives a number.
        if (value == null)
        {
            Utils.Log($"Received Request: Set Input. Response: Error - Missing value");
            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Request has no input value.");
            return null;
        }

        // The bounds are inclusive: 0.0 and 1.0 pass, while 1.01 and -0.01 are rejected.
        if (value > 1.0f || value < 0.0f)
        {
            Utils.Log($"Received Request: Set Input. Response: Error - Value {(float)value} outside valid range");
            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Request input value is outside of 0.0f to 1.0f acceptable range.");
            return null;
        }

        Utils.Log($"Received Request: Set Input. Identifier: {identifier}, Value: {(float)value}");

        ControlInputChangeRequest controlInputRequest = new ControlInputChangeRequest(identifier, (float)value);
        // The 202 goes out before the value is applied, so the client is not told when no control
        // map matches; that case only produces a warning in the log from Excecute.
        SendResponse(context, null, (int)HttpStatusCode.Accepted);

        return controlInputRequest;
    }
}

/// <summary>
/// Carries one identifier and value from the HTTP handler to the place where the value is applied.
/// </summary>
public class ControlInputChangeRequest : IAPIRequestAction
{
    string identifier;
    float value;
    public ControlInputChangeRequest(string identifier, float value)
    {
        this.identifier = identifier;
        this.value = value;
    }

    /// <summary>
    /// The search covers every control map of the active scheme. Every binding whose input provider
    /// is a REST API provider with the same identifier receives the value, not only the first one.
    /// A missing active scheme and a search with no match end in the same warning.
    /// </summary>
    public void Excecute()
    {
        bool foundMatchingControlMap = false;
        if(ControlSchemeManager.Instance.activeControlScheme != null)
        {
            foreach (ILiveControlMap controlMap in ControlSchemeManager.Instance.activeControlScheme.GetControlMaps(false))
            {
                foreach(int bindingIndex in controlMap.GetAllBindingIndexes(true))
                {
                    if (controlMap.GetInputProviderAtBindingIndex(bindingIndex) is ControlMapInputProvider_RestAPI
                        && ((ControlMapInputProvider_RestAPI)controlMap.GetInputProviderAtBindingIndex(bindingIndex)).inputIdentifier == identifier)
                    {
                        ((ControlMapInputProvider_RestAPI)controlMap.GetInputProviderAtBindingIndex(bindingIndex)).RecieveValue(value);
                        foundMatchingControlMap = true;
                    }
                }
                
            }
        }

        if(!foundMatchingControlMap)
        {
            LogManager.Instance.Log("WARN: No control map in active control scheme with API identifier: " + identifier);
        }
    }
}
