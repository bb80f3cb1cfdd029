/*
 * Hosts an HTTP JSON API for querying and driving animation playback from outside. StartServer
 * binds a listener to the configured port, falling back to local addresses when binding to all
 * interfaces is denied, then runs WaitForRequest on a background thread. For each request, that
 * loop routes by method and exact path to a handler from the tables built in Start, and the
 * handler writes the response at once. The loop then switches to the Unity main thread to run any
 * returned action. CloseServer tears all of this down on destroy, on quit and before a file opens.
 */
using BotTangoSerial;
using CielaSpike;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

namespace JalveVio.Bottango
{
    public class APIManager : MonoBehaviour, IEventResponder
    {
        /// <summary>
        /// Null whenever the server isn't running; ServerLive, StartServer and CloseServer all test
        /// it.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// The background coroutine running WaitForRequest, kept so that CloseServer can cancel it.
        /// </summary>
        private Task listeningTask;

        /// <summary>
        /// Paths are matched against AbsolutePath by exact, case-sensitive dictionary lookup, so
        /// the trailing slash matters: /CanAnimate/ is routed, but /CanAnimate and /canAnimate/ get
        /// 404.
        /// </summary>
        private const string CAN_ANIMATE_REQUEST = "/CanAnimate/"; //status of if we can basic animate or not (bottango open and no modals)
        private const string ANIMATIONS_REQUEST = "/Animations/"; //get basic data for all our animations
        private const string EXPORT_ANIMATION_COMMANDS = "/AnimationCommands/"; //request the animation commands for a given animation
        private const string SELECTED_ANIMATION_REQUEST = "/Animations/Selected/"; //get and set our currently selected anim
        /// <summary>
        /// Registered in both tables: GET reads the playback state and PUT changes it.
        /// </summary>
        private const string ANIMATION_STATE_REQUEST = "/PlaybackState/"; //change if we are playing or pausing
        private const string STOP_REQUEST = "/Stop/"; //rapidly detatch and rest all motors
        private const string SET_CONTROL_INPUT = "/ControlInput/"; //set a control input value for live control, or get all settable control input list

        /// <summary>
        /// Routing tables from path to handler, one per method; a single handler instance serves
        /// every request to its path.
        /// </summary>
        private Dictionary<string, IAPIRequestHandler> getHandlers;
        private Dictionary<string, IAPIRequestHandler> putHandlers;

        private static APIManager _instance;
        /// <summary>
        /// Found on first use and then cached, and null if the scene has no APIManager. Unity's ==
        /// treats a destroyed component as null, so a destroyed cached instance triggers a new
        /// search.
        /// </summary>
        public static APIManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<APIManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Also true for a moment inside StartServer before binding succeeds, because the listener
        /// is assigned first; each failed start sets it back to null.
        /// </summary>
        public bool ServerLive
        {
            get { return listener != null; }
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so a path can appear only once per method.
        /// Registering as a responder is what lets HandleEvent close the server when a file is
        /// opened.
        /// </summary>
        public void Start()
        {
            getHandlers = new Dictionary<string, IAPIRequestHandler>();
            getHandlers.Add(CAN_ANIMATE_REQUEST, new APIRequestHandler_CanAnimate());
            getHandlers.Add(ANIMATIONS_REQUEST, new APIRequestHandler_GetAnimations());
            getHandlers.Add(SELECTED_ANIMATION_REQUEST, new APIRequestHandler_SelectedAnimation());
            getHandlers.Add(ANIMATION_STATE_REQUEST, new APIRequestHandler_GetPlaybackState());
            getHandlers.Add(EXPORT_ANIMATION_COMMANDS, new APIRequestHandler_ExportAnimations());

            putHandlers = new Dictionary<string, IAPIRequestHandler>();
            putHandlers.Add(ANIMATION_STATE_REQUEST, new APIRequestHandler_ChangePlaybackState());
            putHandlers.Add(STOP_REQUEST, new APIRequestHandler_Stop());
            putHandlers.Add(SET_CONTROL_INPUT, new APIRequestHandler_SetLiveControlInput());

            EventsManager.Instance.RegisterResponder(this, true);
        }

        /// <summary>
        /// Deregistration is skipped if the events manager is already gone; the server is closed
        /// either way.
        /// </summary>
        public void OnDestroy()
        {
            // Deregister from events
            if (EventsManager.Instance != null)
            {
                EventsManager.Instance.RegisterResponder(this, false);
            }
            CloseServer();
        }

        /// <summary>
        /// Does nothing if the server is already running. On failure it logs, usually shows a
        /// modal, and leaves the listener null so a later call can try again.
        /// </summary>
        public void StartServer()
        {
            if (listener != null)
            {
                Utils.Log("API Server start requested but server already running");
                return;
            }

            // Check if port is already in use by another controller
            if (SerialCommsManager.Instance.GetControllerForPortName(ProjectDefaults.Instance.defaults.apiPort.ToString()) != null)
            {
                // A controller registered under the API port's number means network sockets
                // already hold that port, so the server refuses to start.
                Utils.Log("API Server start failed: Port already in use by network sockets controller");
                EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(new GenericModalData("Unable to start API Server", "You currently have a network sockets controller live on the desired network port.")));
                return;
            }

            listener = new HttpListener();

            if (!HttpListener.IsSupported)
            {
                Utils.Log("ERROR: Unable to create HTTP Server on this platform!");
                Debug.LogWarning("WARN: Unable to create HTTP Server on this platform!");
                listener = null;
                return;
            }

            Utils.Log($"Starting API Server on port {ProjectDefaults.Instance.defaults.apiPort}");
            // The + wildcard accepts any host name on the port. Binding it can need administrator
            // rights, and without them Start fails with the access-denied error handled below.
            listener.Prefixes.Add($"http://+:{ProjectDefaults.Instance.defaults.apiPort}/");

            try
            {
                listener.Start();
                _cancellationSource = new CancellationTokenSource();

                Utils.Log("API Server started successfully");
            }
            catch (HttpListenerException ex)
            {
                // Error code 5 is access denied; any other start error skips the fallback and
                // fails at once.
                if (ex.ErrorCode == 5) // Access Denied
                {
                    Utils.Log("WARN: Administrator privileges required to bind to all interfaces. Falling back to local interfaces.");

                    // Close any existing listener
                    listener.Prefixes.Clear();

                    // Fall back to localhost and specific IP bindings
                    listener.Prefixes.Add($"http://localhost:{ProjectDefaults.Instance.defaults.apiPort}/");
                    listener.Prefixes.Add($"http://127.0.0.1:{ProjectDefaults.Instance.defaults.apiPort}/");

                    // Try to bind to local network interfaces
                    Utils.Log("Adding local IP bindings...");
                    try
                    {
                        // Each IPv4 address of this machine gets its own prefix so that other
                        // devices can still reach the server; IPv6 addresses are skipped. If the
                        // lookup throws, the start goes ahead with loopback only.
                        foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                        {
                            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // IPv4
                            {
                                string prefix = $"http://{ip}:{ProjectDefaults.Instance.defaults.apiPort}/";
                                listener.Prefixes.Add(prefix);
                                Utils.Log($"Added binding for: {prefix}");
                            }
                        }
                    }
                    catch (Exception ipEx)
                    {
                        Utils.Log($"WARN: Failed to bind to local IP addresses: {ipEx.Message}");
                    }

                    // Try to start again with the new bindings
                    try
                    {
                        // This is the last attempt; if it fails, the listener is closed and the
                        // error is shown instead of retrying.
                        listener.Start();
                        _cancellationSource = new CancellationTokenSource();
                        Utils.Log("API Server started successfully in fallback mode");
                    }
                    catch (Exception retryEx)
                    {
                        Utils.Log($"ERROR: Server start failed in fallback mode: {retryEx.Message}");
                        EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(new GenericModalData(
                            "Server Start Failed",
                            $"Unable to start server even in fallback mode: {retryEx.Message}")));
                        listener.Close();
                        listener = null;
                        return;
                    }
                }
                else
                {
                    Utils.Log($"ERROR: Server start failed: {ex.Message}");
                    EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(new GenericModalData(
                        "Server Start Failed",
                        $"Unable to start server: {ex.Message}")));
                    listener.Close();
                    listener = null;
                    return;
                }
            }

            // Send event after successful server start
            EventsManager.Instance.SendEvent(new UIEvent_APIServerLiveChanged(true));
            // CielaSpike's StartCoroutineAsync runs WaitForRequest on a background thread, and the
            // token ties the loop to this server's lifetime.
            this.StartCoroutineAsync(WaitForRequest(_cancellationSource.Token), out listeningTask);
        }

        /// <summary>
        /// Can be reached from the main thread and from the request loop's error path. Only the
        /// check-and-set of the flag is locked, so a second caller arriving during a shutdown
        /// returns at once instead of tearing down twice.
        /// </summary>
        public void CloseServer()
        {
            // Use a lock to prevent multiple threads from shutting down the server simultaneously
            lock (_lockObject)
            {
                if (_isShuttingDown || listener == null)
                {
                    Utils.Log("Server close requested but server already closing or closed");
                    return;
                }
                Utils.Log("Initiating API Server shutdown...");
                _isShuttingDown = true;
            }

            try
            {
                // Cancel any pending operations first
                if (_cancellationSource != null)
                {
                    Utils.Log("Cancelling pending operations...");
                    // Cancelling first makes the loop's condition fail before its next wait; a
                    // GetContext call that is already blocking is only released when the listener
                    // stops below.
                    _cancellationSource.Cancel();
                    _cancellationSource.Dispose();
                    _cancellationSource = null;
                }

                // Stop the background listening task
                if (listeningTask != null)
                {
                    Utils.Log("Cancelling listening task...");
                    listeningTask.Cancel();
                    listeningTask = null;
                }

                // Stop listening for new connections
                if (listener != null)
                {
                    Utils.Log("Stopping HTTP listener...");
                    // Stopping the listener makes a pending GetContext throw, which frees the
                    // background thread waiting in it.
                    listener.Stop();
                    listener.Close();
                    listener = null;
                }

                Utils.Log("API Server shutdown completed successfully");
            }
            catch (Exception ex)
            {
                Utils.Log($"ERROR: Server shutdown failed: {ex.Message}");
            }
            finally
            {
                // Runs even if teardown threw, so the flag is cleared and the UI learns that the
                // server is down; a call that returned early above sends no event.
                _isShuttingDown = false;

                if (EventsManager.Instance != null)
                {
                    EventsManager.Instance.SendEvent(new UIEvent_APIServerLiveChanged(false));
                }
            }
        }

        private void OnApplicationQuit()
        {
            CloseServer();
        }

        /// <summary>
        /// Each pass handles one request in three steps: a blocking wait and response on the
        /// background thread, a switch to the main thread to run the action and notify the UI, and
        /// a switch back. Any exception ends the loop after one main-thread step that closes the
        /// server.
        /// </summary>
        private IEnumerator WaitForRequest(CancellationToken cancellationToken)
        {
            bool keepGoing = true;
            System.Exception exe = null;

            while (keepGoing && !cancellationToken.IsCancellationRequested)
            {
                IAPIRequestAction requestAction = null;

                try
                {
                    // This will block until a request is received
                    requestAction = ProcessRequest(listener.GetContext());
                }
                catch (System.Exception exception)
                {
                    keepGoing = false;
                    exe = exception;
                }

                yield return Ninja.JumpToUnity;

                if (exe != null)
                {
                    CloseServer();
                    Utils.Log("ERR: API Manager crashed with error: " + exe.ToString());
                }
                else
                {
                    if (requestAction != null)
                    {
                        requestAction.Excecute();
                    }
                    // Sent for every request that didn't throw, including those answered with an
                    // error status.
                    EventsManager.Instance.SendEvent(new UIEvent_APIRequestRecieved());
                }

                yield return Ninja.JumpBack;
                requestAction = null;

            }

            yield return null;
        }

        private IAPIRequestAction ProcessRequest(HttpListenerContext context)
        {
            // AbsolutePath leaves out the query string, so /CanAnimate/?x=1 is routed the same as
            // /CanAnimate/.
            string endpoint = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod.ToUpper();

            // Select appropriate handler dictionary based on HTTP method
            Dictionary<string, IAPIRequestHandler> methodHandlers = null;
            // Only GET and PUT are routed; any other method, such as POST, DELETE or OPTIONS, gets
            // 405 without the path being checked.
            switch (method)
            {
                case "GET":
                    methodHandlers = getHandlers;
                    break;
                case "PUT":
                    methodHandlers = putHandlers;
                    break;
                default:
                    Utils.Log($"Unsupported HTTP method {method}");
                    return new APIErrorHandler(
                        statusCode: 405,
                        statusDescription: $"Method {method} not supported"
                    ).HandleRequest(context);
            }

            // Try to find and execute the handler
            if (methodHandlers != null && methodHandlers.TryGetValue(endpoint, out var handler))
            {
                return handler.HandleRequest(context);
            }

            // If we reach here, either:
            // 1. The endpoint doesn't exist for any method
            // 2. The endpoint exists but not for this method
            bool endpointExistsForOtherMethod =
                (method == "GET" && putHandlers.ContainsKey(endpoint)) ||
                (method == "PUT" && getHandlers.ContainsKey(endpoint));

            // A path known only under the other method gets 405 instead of 404: PUT /Animations/
            // and GET /Stop/ get 405, while GET /Unknown/ gets 404.
            if (endpointExistsForOtherMethod)
            {
                Utils.Log($"Method {method} not allowed for endpoint {endpoint}");
                return new APIErrorHandler(
                    statusCode: 405,
                    statusDescription: $"Method {method} not allowed for endpoint {endpoint}"
                ).HandleRequest(context);
            }

            // Unknown endpoint
            Utils.Log($"Unknown endpoint {endpoint}");
            return new APIErrorHandler(
                statusCode: 404,
                statusDescription: $"Unknown endpoint: {endpoint}"
            ).HandleRequest(context);
        }

        private readonly object _lockObject = new object();
        /// <summary>
        /// Created on each successful start and disposed on close; its token is passed to
        /// WaitForRequest.
        /// </summary>
        private CancellationTokenSource _cancellationSource;
        private bool _isShuttingDown;

        public void HandleEvent(BaseEvent baseEvent)
        {
            // The server is closed before a file opens; all other events are ignored.
            if (baseEvent is UIEvent_ClearForFileOpening)
            {
                CloseServer();
            }
        }
    }
}
