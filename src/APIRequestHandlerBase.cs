/*
 * Gives each API handler shared helpers for reading a JSON request body and writing a JSON
 * response. Subclasses implement HandleRequest, read input with GetRequestData, and finish the
 * request with SendResponse. SendResponse sets the CORS, JSON and cache headers, the status and
 * the UTF-8 body, then closes the output stream.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using JalveVio.Bottango.Articulation;

public abstract class APIRequestHandlerBase : IAPIRequestHandler
{
    public abstract IAPIRequestAction HandleRequest(HttpListenerContext context);

    /// <summary>
    /// Call this once per request: closing the output stream at the end completes the response, so
    /// nothing more can be written to this context.
    /// </summary>
    protected void SendResponse(HttpListenerContext context, JObject responseData, int statusCode, string statusDescription = null)
    {
        var response = context.Response;

        ConfigureResponseHeaders(response);

        response.StatusCode = statusCode;
        if (statusDescription != null)
        {
            response.StatusDescription = statusDescription;
        }

        // A null body gives an empty payload with a Content-Length of 0, which is what the error
        // paths send.
        string json = responseData?.ToString() ?? string.Empty;
        byte[] buffer = Encoding.UTF8.GetBytes(json);
        response.ContentLength64 = buffer.Length;

        var output = response.OutputStream;
        output.Write(buffer, 0, buffer.Length);
        output.Close();
    }

    private void ConfigureResponseHeaders(HttpListenerResponse response)
    {
        // CORS headers
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");

        // Content headers
        response.Headers.Add("Content-Type", "application/json");

        // Version and caching
        response.Headers.Add("X-API-Version", "1.0");
        response.Headers.Add("Cache-Control", "no-cache");
    }

    protected JObject GetRequestData(HttpListenerRequest request)
    {
        JObject data = null;

        try
        {
            Stream body = request.InputStream;
            Encoding encoding = request.ContentEncoding;
            StreamReader reader = new StreamReader(body, encoding);
            string requestDataString = reader.ReadToEnd();
            body.Close();
            reader.Close();

            // A read failure, an empty body or JSON that isn't an object, such as [1], throws here
            // and leaves data null, so callers treat null as unusable input.
            data = JObject.Parse(requestDataString);
        }
        catch
        {
            //could be a malformed request, no big deal
        }

        return data;
    }
}
