/*
 * Runs one controller's device session on a background thread. Start spawns a thread that opens a
 * bridge chosen from the configuration, then loops, sending at most one command and reading one
 * response per pass, until Stop raises the terminate flag or an exception ends it. At most one
 * command is in flight, tracked by a PendingExecutalbeCommand whose state decides whether the next
 * pass waits, resends or gives up by throwing. Incoming text is routed by prefix to request,
 * error, reset, relay and sync handlers, or else to the in-flight command's intent.
 */
using System;
using UnityEngine;
using System.Threading;
using System.Linq;

namespace BotTangoSerial
{
    public class SerialControllerLoop
    {
        /// <summary>
        /// Reply prefixes that CheckResponse matches with StartsWith, so any text after the prefix
        /// is allowed.
        /// </summary>
        private static readonly string HASH_FAILED = "HASH_FAIL";
        private static readonly string TIME_OUT = "TIMEOUT";
        private static readonly string ERROR = "err";
        private static readonly string REQUEST = "req";
        private static readonly string BOOT_MESSAGE = "BOOT";
        private static readonly string SYNC_DONE = "sycMDone";
        private static readonly string RELAY_PASSUP = "uR";

        private Thread _loopThread;
        /// <summary>
        /// The thread Stop detached from _loopThread, kept so the next Start can Join it.
        /// </summary>
        private Thread _stoppedThread;
        private readonly SerialController _controller;
        private ISerialBridge _bridge;

        /// <summary>
        /// The single command awaiting delivery or a reply; while it is set, Transmit takes no new
        /// command from the controller.
        /// </summary>
        private PendingExecutalbeCommand _pendingExecutableCommand = null;

        /// <summary>
        /// Set from outside through SetHandshakeSuccess. While false, send exceptions become
        /// HandshakeTimeoutException, a BOOT reply restarts the handshake, no active ticks run and
        /// no stop command is sent on exit.
        /// </summary>
        private bool _handshakeSuccess = false;

        private SerialControllerLoopConfiguration _loopConfig;
        private ISerialControllerCallbacks _callbacks;

        /// <summary>
        /// Volatile because Stop writes it from the caller's thread while the loop thread polls it
        /// every pass.
        /// </summary>
        private volatile bool _terminateLoopThread = false;

        /// <summary>
        /// Non-null only while OpenSerialBridge builds a bridge, so Port reports the configured
        /// name before the new bridge exists.
        /// </summary>
        private string _openingPortName = null;

        public string Port { 
            get
            {
                if (_openingPortName != null)
                {
                    return _openingPortName;
                }
                // Falls back to an empty string when no bridge has been created yet.
                return _bridge?.PortName ?? string.Empty;
            }
        }

        public bool IsStarted
        {
            get
            {
                if (_loopThread == null)
                {
                    return false;
                }
                return _loopThread.IsAlive;
            }
        }

        public bool HasOpenBridge { 
            get
            {
                return _bridge != null && _bridge.IsOpen;
            } 
        }

        public SerialControllerLoop(SerialController controller)
        {
            this._controller = controller;
        }

        public void Start(SerialControllerLoopConfiguration loopConfiguration, ISerialControllerCallbacks callbacks)
        {
            // A stopped thread still finishing its pass ends (closing its bridge and clearing the
            // stop flag) before the new one takes over.
            _stoppedThread?.Join();
            // The new thread reads these fields, so they must be set before OpenThread starts it.
            _callbacks = callbacks;
            _loopConfig = loopConfiguration;
            Utils.Log("Starting Serial Controller " + _controller.Name + " Loop on port " + loopConfiguration.portDisplayName);
            OpenThread();
        }

        private void OpenThread()
        {
            // The lambda fits ParameterizedThreadStart; Start is called without an argument, so s
            // is null and unused.
            _loopThread = new Thread((s) =>
            {
                try
                {
                    CheckForInterrupt();
                    OpenSerialBridge();

                    // Stop may have been called while the bridge was opening; then the loop is
                    // skipped and the finally block cleans up.
                    if (!_terminateLoopThread)
                    {
                        ReadWriteLoop(_callbacks);
                    }
                }
                catch (Exception e)
                {
                    // Both branches report the exception as fatal (true); they differ only in what
                    // is logged.
                    if (e is ThreadInterruptedException)
                    {
                        Utils.Log("Intentional Loop thread interrupt");
                        _callbacks.OnError(_controller, e, true);
                    }
                    else
                    {
                        Utils.Log("ERR " + e.GetType().Name + " in SerialControllerLoop: " + e.Message + " trace: " + e.StackTrace);
                        _callbacks.OnError(_controller, e, true);
                    }
                }
                finally
                {
                    try
                    {
                        // The stop command goes out only after a successful handshake, and a
                        // failure to send it is logged without keeping the port from closing.
                        if (_handshakeSuccess)
                        {
                            _bridge?.SendStopCommand(_controller.GetStopCommand());
                        }
                    }
                    catch (Exception ee)
                    {
                        Utils.Log("unable to send stop: " + ee.ToString());
                    }

                    // Resetting all session state, the terminate flag included, readies the object
                    // for another Start. OnControllerStopped fires on every exit, normal or by
                    // exception.
                    _bridge?.ClosePort();
                    _handshakeSuccess = false;
                    _loopThread = null;
                    _pendingExecutableCommand = null;
                    _terminateLoopThread = false;
                    _callbacks.OnControllerStopped(_controller, _loopConfig.portDisplayName);
                }
            });

            _loopThread.Start();
        }

        private void OpenSerialBridge()
        {
            // An already open bridge is only logged; the code below still builds a new bridge and
            // replaces the reference.
            if (_bridge != null && _bridge.IsOpen)
            {
                Utils.Log("Existing Bridge is already open on port " + _loopConfig.portDisplayName + ".");
            }
            Utils.Log("Opening Bridge on port " + _loopConfig.portDisplayName);
            _openingPortName = _loopConfig.portDisplayName;
            // JustLogging mode overrides the configured communication type.
            if (Config.SerialMode == SerialMode.JustLogging)
            {
                _bridge = new JustLogSerialBridge();
            }
            else
            {
                switch (_loopConfig.serialCommunicationType)
                {
                    case SerialCommunicationType.Serial:
                        // Each case casts BridgeStartArguments with 'as', which yields null when
                        // the stored arguments are of another type.
                        _bridge = new RealSerialBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Serial, _controller.Name);
                        break;
                    case SerialCommunicationType.NetworkedSockets:
                        _bridge = new NetworkedSerialBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Networked, _controller.Name);
                        break;
                    case SerialCommunicationType.Dynamixel:
                        _bridge = new DynamixelBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Dynamixel, _controller.Name);
                        break;
                    case SerialCommunicationType.Relay:
                        _bridge = new RelayBridge(_loopConfig.BridgeStartArguments as BridgeStartArguments_Relay, _controller.Name);
                        break;
                    // An unrecognized type is logged and falls back to the logging bridge instead
                    // of throwing.
                    default:
                        Utils.Log("ERR: Unknown Desired Bridge Type");
                        _bridge = new JustLogSerialBridge();
                        break;
                }
            }
            _openingPortName = null;

            Utils.Log("Opened Bridge on port " + _loopConfig.portDisplayName);
        }


        /// <summary>
        /// Thread.Sleep throws ThreadInterruptedException once the thread has been interrupted, so
        /// on serial links this 1 ms sleep is where an interrupt surfaces. On other link types the
        /// method does nothing.
        /// </summary>
        private void CheckForInterrupt()
        {
            if (_loopConfig.serialCommunicationType == SerialCommunicationType.Serial)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Only signals the loop and returns without waiting; the thread sees the flag at its next
        /// pass and then runs its finally cleanup.
        /// </summary>
        public void Stop()
        {
            Utils.Log("SerialControllerLoop.Stop()");
            _terminateLoopThread = true;
            // IsStarted reports false from here on, even though the old thread may still be
            // finishing its current pass; a later Start waits for it.
            _stoppedThread = _loopThread ?? _stoppedThread;
            _loopThread = null;
            // The loop thread also finds the pending command gone, so it neither waits for nor
            // retries it.
            _pendingExecutableCommand = null;
        }

        private void ReadWriteLoop(ISerialControllerCallbacks callbacks)
        {
            // Each pass sends or retries at most one command, reads at most one response and then
            // runs the controller's tick. Apart from the 1 ms sleep on serial links, nothing paces
            // it.
            while (!_terminateLoopThread)
            {
                CheckForInterrupt();

                Transmit(callbacks);

                CheckResponse(callbacks);

                if (_handshakeSuccess)
                {
                    _controller.HandleActiveLoopTick();
                }
            }
        }

        /// <summary>
        /// Lets code outside the loop mark the handshake done or undone; _handshakeSuccess lists
        /// what the flag changes.
        /// </summary>
        internal void SetHandshakeSuccess(bool success)
        {
            _handshakeSuccess = success;
        }

        /// <summary>
        /// Delegates to the current bridge, so a bridge must already have been opened.
        /// </summary>
        internal void ClearIncomingBuffer()
        {
            _bridge.ClearIncomingBuffer();
        }

        /// <summary>
        /// Checks run in order: retries exhausted, reply timeout, waiting for a reply, then resend.
        /// Example with the default limit of 3: a failed first send leaves retryCount at 0. Three
        /// failed resends raise it to 3, and the next pass throws CommandUndeliverableException, so
        /// there are four attempts in all.
        /// </summary>
        private void Transmit(ISerialControllerCallbacks callbacks)
        {
            if (_pendingExecutableCommand != null)
            {
                if (_pendingExecutableCommand.IsTxFailed)
                {
                    // A handshake that runs out of retries ends the session with
                    // HandshakeTimeoutException, any other command with
                    // CommandUndeliverableException; OpenThread catches either and reports it as
                    // fatal.
                    if(_pendingExecutableCommand.executableCommand.OriginatingIntent is CommandIntent_RequestHandshake)
                    {
                        var droppedCommand = _pendingExecutableCommand;
                        _pendingExecutableCommand = null;
                        Utils.Log(string.Format("ERR: Handshake Failed after {0} retries", droppedCommand.retryCount));
                        throw new HandshakeTimeoutException();
                    }
                    else
                    {
                        var droppedCommand = _pendingExecutableCommand;
                        _pendingExecutableCommand = null;
                        Utils.Log(string.Format("ERR: Command failed tx after {0} retries", droppedCommand.retryCount));
                        throw new CommandUndeliverableException(droppedCommand.executableCommand, string.Format("Command failed hash checks after {0} retries", droppedCommand.retryCount));
                    }
                }
                else
                {
                    if (_pendingExecutableCommand.IsExpired)
                    {
                        // A handshake that times out on a non-relay link is resent instead of
                        // failing. Each timeout uses one retry, counted by the resend, so after 5
                        // timeouts of 2000 ms each it becomes IsTxFailed.
                        if (_pendingExecutableCommand.executableCommand.OriginatingIntent is CommandIntent_RequestHandshake && _loopConfig.serialCommunicationType != SerialCommunicationType.Relay)
                        {
                            // Marking it unsent and restarting its clock sends it down the resend
                            // path below on the next pass.
                            _pendingExecutableCommand.txSuccess = false;
                            _pendingExecutableCommand.sendTime = SerialTime.Now;
                        }
                        else
                        {
                            // Any other timed-out command, including a handshake over a relay
                            // link, ends the session.
                            var droppedCommand = _pendingExecutableCommand;
                            _pendingExecutableCommand = null;
                            Utils.Log(string.Format("ERR: Command {0} timed out response sent at {1} send time with now: {2}", droppedCommand.executableCommand.Dump, droppedCommand.sendTime, SerialTime.Now));
                            throw new CommandUndeliverableException(droppedCommand.executableCommand, string.Format("Command {0} timed out response sent at {1} send time with now: {2}", droppedCommand.executableCommand.Dump, droppedCommand.sendTime, SerialTime.Now));
                        }
                    }
                    else
                    {
                        // Sent and awaiting a reply: this pass only checks whether the intent has
                        // since finished receiving.
                        if (_pendingExecutableCommand.txSuccess)
                        {
                            if (_pendingExecutableCommand.executableCommand.OriginatingIntent.IsRxComplete)
                            {
                                _pendingExecutableCommand = null;
                            }
                            return;
                        }

                        // The retry is counted before sending, so a send that returns false still
                        // uses one up.
                        _pendingExecutableCommand.retryCount++;
                        try
                        {
                            if (_bridge.SendCommand(_pendingExecutableCommand.executableCommand))
                            {
                                Utils.Log("Retry Success!");
                                // A successful resend either completes the command now or switches
                                // it to waiting for its reply; a failed one stays unsent for the
                                // next pass.
                                if (_pendingExecutableCommand.executableCommand.OriginatingIntent.IsRxComplete)
                                {
                                    _pendingExecutableCommand = null;
                                }
                                else
                                {
                                    _pendingExecutableCommand.txSuccess = true;
                                }
                            }
                            else
                            {
                                Utils.Log("Retry Failed... Retry again.");
                            }
                        }
                        catch (TimeoutException)
                        {
                            // A bridge timeout while resending ends the session at once, without
                            // using the remaining retries.
                            Utils.Log("ERR: Attempting to send Command timed out " + _pendingExecutableCommand.executableCommand.Dump);
                            throw new CommandUndeliverableException(_pendingExecutableCommand.executableCommand, "Attempting to send Command timed out" + _pendingExecutableCommand.executableCommand.Dump);
                        }
                    }
                }
            }
            else
            {
                // While the bridge is blocked, nothing is taken from the controller, so no command
                // is lost.
                if (_bridge.Blocked)
                {
                    return;
                }
                var executableCommand = _controller.GetNextCommand();
                if (executableCommand != null)
                {
                    try
                    {
                        if (_bridge.SendCommand(executableCommand))
                        {
                            // A command whose intent needs no reply is finished once sent and is
                            // not tracked.
                            if (!executableCommand.OriginatingIntent.IsRxComplete)
                            {
                                _pendingExecutableCommand = new PendingExecutalbeCommand(executableCommand, SerialTime.Now, _loopConfig.responseTimeoutMS);
                                _pendingExecutableCommand.txSuccess = true;
                            }
                        }
                        else
                        {
                            // A first send that returns false is tracked as unsent with retryCount
                            // 0, so the next pass retries it.
                            _pendingExecutableCommand = new PendingExecutalbeCommand(executableCommand, SerialTime.Now, _loopConfig.responseTimeoutMS);
                            _pendingExecutableCommand.txSuccess = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception during a first send becomes one of the two session-ending
                        // exceptions, chosen by whether the handshake has succeeded.
                        if (!_handshakeSuccess)
                        {
                            Utils.Log("ERR: Exeecption sending handshake request command: " + e);
                            throw new HandshakeTimeoutException();
                        }
                        else
                        {
                            Utils.Log("ERR: Exeception sending command: " + e);
                            throw new CommandUndeliverableException(executableCommand, "Exception while attempting to send Command");
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Reads one message per pass. Control prefixes are handled first, and a relay pass-up goes
        /// to a child controller. Anything else goes to the in-flight command's intent or, with
        /// nothing in flight, to PassResponseToCallbacks. Non-string replies reach only the intent.
        /// </summary>
        private void CheckResponse(ISerialControllerCallbacks callbacks)
        {
            object response = _bridge.Read();
            // Both null and an empty string mean nothing arrived this pass.
            if (response == null) { return; }
            else if (response is string && (string)response == string.Empty) { return; }

            if (response is string)
            {

                if ((response as string).StartsWith(REQUEST))
                {
                    Utils.Log("REQUEST: Recieved incoming request " + response);
                    callbacks.OnIncomingRequest(_controller, response as string);
                    return;
                }
                else if ((response as string).StartsWith(ERROR))
                {
                    // A device error is reported as non-fatal (false), so the loop keeps running.
                    var serialDeviceException = new SerialDeviceException(response as string);
                    Utils.Log("ERR: Recieved serial error " + serialDeviceException);
                    callbacks.OnError(_controller, serialDeviceException, false);
                    return;
                }
                else if ((response as string).StartsWith(BOOT_MESSAGE))
                {
                    // After a handshake, a BOOT message means the device restarted: it is reported
                    // and the controller handles the reset.
                    if (_handshakeSuccess)
                    {
                        Utils.Log("ERR: Recieved Device Reset Message");
                        callbacks.OnError(_controller, new DeviceResetException(), false);
                        _controller.HandleDeviceReset();
                        return;
                    }else
                    {
                        // Before the handshake, a BOOT during an in-flight handshake request marks
                        // it unsent with its retries reset, so the next pass resends it with the
                        // full budget. This branch does not return, so the message continues to
                        // the pending-command handling below.
                        if(_pendingExecutableCommand != null && _pendingExecutableCommand.executableCommand.OriginatingIntent is CommandIntent_RequestHandshake)
                        {
                            _pendingExecutableCommand.txSuccess = false;
                            _pendingExecutableCommand.retryCount = 0;
                        }
                    }
                }
            }
            if (response is string && (response as string).StartsWith(RELAY_PASSUP))
            {
                // The format is uR, a child identifier, then the child's own message. Example:
                // "uR,arm,ok,5" gives identifier "arm" and passes "ok,5" on. When no child
                // matches, the message is dropped, because the branches below are skipped.
                string[] responseSplit = (response as string).Split(',');
                var childController = _controller.GetChildControllerForIdentifier(responseSplit[1]);
                if (childController != null)
                {
                    string repassed = string.Join(",", responseSplit.Skip(2));
                    childController.HandleResponseFromRelay(repassed);
                    return;
                }
            }
            else if (_pendingExecutableCommand != null)
            {
                // The round trip is measured from sendTime, which a handshake resend resets.
                long ms = SerialTime.Now - _pendingExecutableCommand.sendTime;
                // {0:0,0} groups the digits of the timestamp, so 12345 logs as 12,345 under a
                // culture that uses commas.
                Utils.Log(string.Format("<< (t{0:0,0}) {1} \"{2}\" (round trip time: {3}", SerialTime.Now, _controller.Name, response.ToString(), ms) + "ms)");

                // HASH_FAIL and TIMEOUT replies mark the command unsent, so the next Transmit
                // resends it and counts a retry.
                if (response is string && (response as string).StartsWith(HASH_FAILED))
                {
                    Utils.Log("Recieved hash failed");
                    _pendingExecutableCommand.txSuccess = false;
                }
                else if (response is string && (response as string).StartsWith(TIME_OUT))
                {
                    Utils.Log("Recieved time out");
                    _pendingExecutableCommand.txSuccess = false;
                }
                else
                {
                    // The intent decides whether the reply is its own; unclaimed strings still get
                    // the sync-done check.
                    bool handled = _pendingExecutableCommand.executableCommand.OriginatingIntent.HandleResponse(response, callbacks);

                    if (!handled)
                    {
                        if (response is string)
                        {
                            PassResponseToCallbacks(response as string, callbacks);
                        }
                    }
                    else
                    {
                        // The pending command is released only once the intent reports that it has
                        // received everything it expects.
                        if (_pendingExecutableCommand.executableCommand.OriginatingIntent.IsRxComplete)
                        {
                            _pendingExecutableCommand = null;
                        }
                    }
                }
            }
            else
            {
                Utils.Log(string.Format("<< (t{0:0,0}) {1} \"{2}\"", SerialTime.Now, _controller.Name, response.ToString()));
                
                if(response is string)
                {
                    PassResponseToCallbacks(response as string, callbacks);
                }
            }
        }

        /// <summary>
        /// Only sycMDone messages are acted on, and the field after the first comma is passed on.
        /// Example: "sycMDone,servo1" calls OnEffectorSyncComplete with "servo1"; without a comma,
        /// nothing is called.
        /// </summary>
        private void PassResponseToCallbacks(string response, ISerialControllerCallbacks callbacks)
        {
            if (response.StartsWith(SYNC_DONE))
            {
                Utils.Log("Auto Sync Complete Recieved");
                var responseSplit = response.Split(',');
                if (responseSplit.Length > 1)
                {
                    callbacks.OnEffectorSyncComplete(_controller, responseSplit[1]);
                }
            }
        }

        /// <summary>
        /// Returns null unless the current bridge is a RelayBridge; otherwise takes the next
        /// command from its write queue.
        /// </summary>
        public IExecutableCommand GetNextQueuedRelayWrite()
        {
            if (!(_bridge is RelayBridge))
            {
                return null;
            }
            IExecutableCommand executableCommand = null;
            (_bridge as RelayBridge).queuedWrite.TryDequeue(out executableCommand);
            return executableCommand;
        }

        /// <summary>
        /// Queues the response on the relay bridge; for any other bridge type the call does
        /// nothing.
        /// </summary>
        public void EnqueRelayResponse(string response)
        {
            if (!(_bridge is RelayBridge))
            {
                return;
            }
            (_bridge as RelayBridge).queuedRead.Enqueue(response);
        }
    }

    /// <summary>
    /// Tracks one in-flight command: when it was sent, how many resends it has used, and whether
    /// the last send got through. A handshake request gets a fixed 2000 ms timeout and 5 retries;
    /// other commands use the configured timeout and 3.
    /// </summary>
    class PendingExecutalbeCommand
    {
        public IExecutableCommand executableCommand;
        public long sendTime;
        public int retryCount;
        public int responseTimeout;
        public bool txSuccess;

        int MaxRetries = 3;
        public PendingExecutalbeCommand(IExecutableCommand executableCommand, long sendTime, int responseTimeout)
        {
            this.executableCommand = executableCommand;
            this.sendTime = sendTime;
            this.responseTimeout = responseTimeout;
            this.retryCount = 0;
            if (executableCommand.OriginatingIntent is CommandIntent_RequestHandshake)
            {
                this.responseTimeout = 2000;
                MaxRetries = 5;
            }
        }

        public bool IsTxFailed { get { return retryCount >= MaxRetries; } }
        /// <summary>
        /// Example: sent at 1000 with a 2000 ms timeout, it expires once SerialTime.Now reaches
        /// 3001; at exactly 3000 it has not yet expired.
        /// </summary>
        public bool IsExpired { get { return SerialTime.Now > sendTime + responseTimeout; } }
    }
}
