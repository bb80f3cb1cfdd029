using System.Net;

/// <summary>
/// Answers one REST API request on the server's worker thread, and returns what the request asks the
/// studio to do on the frame thread afterwards (null for nothing).
/// </summary>
public interface IAPIRequestHandler
{
    IAPIRequestAction HandleRequest(HttpListenerContext context);
}
