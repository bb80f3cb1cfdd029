using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BotTangoSerial
{
    /// <summary>
    /// One driver as the serial layer sees it. Its loop thread asks it for the next command: the
    /// handshake first, then a time sync and each effector's registration, then priority commands,
    /// a time sync every TimeSyncInterval, and the curves, batched into synchronized packets when
    /// the link allows it. Curves and priority commands may be added from any thread.
    /// </summary>
    public class SerialController
    {
        /// <summary>
        /// Shared by the curve intents of one synchronized batch, so they send at one pace.
        /// </summary>
        public class SyncTimeWrapper
        {
            private long lastMarkedTime = -1;

            public void MarkCurveTime(long timeInMS)
            {
                lastMarkedTime = timeInMS;
            }

            /// <summary>
            /// Ready when nothing was sent yet, when the batch is being built at the marked time,
            /// or when a full interval at the target rate has passed since.
            /// </summary>
            public bool ReadyForNext(int targetHz, long timeInMS)
            {
                return lastMarkedTime < 0 || timeInMS == lastMarkedTime || timeInMS - lastMarkedTime >= 1000 / targetHz;
            }
        }

        private readonly SerialControllerConfiguration configuration;
        private readonly SerialControllerLoop loop;
        private readonly object intentLock = new object();

        private ISerialControllerCallbacks callbacks;
        private SerialControllerLoopConfiguration loopConfiguration;
        private ICommandConfiguration commandConfiguration;
        private List<ISerialHardwareConfiguration> effectorConfigurations = new List<ISerialHardwareConfiguration>();

        private readonly Queue<ICommandIntent> setupIntents = new Queue<ICommandIntent>();
        private readonly ConcurrentQueue<ICommandIntent> priorityIntents = new ConcurrentQueue<ICommandIntent>();
        private List<ICommandIntent> curveIntents = new List<ICommandIntent>();
        private List<ICommandIntent> modifiedCurveIntents;
        private ICommandIntent activeIntent;
        private SyncTimeWrapper syncTimeWrapper = new SyncTimeWrapper();

        private long lastTimeSyncMS;
        private volatile bool timeSyncPaused;
        private volatile bool handshakeDone;

        public readonly List<SerialController> childControllers = new List<SerialController>();

        public string Name => configuration.Name;

        public bool IsStarted => loop.IsStarted;

        public bool HasOpenBridge => loop.HasOpenBridge;

        public SerialController(SerialControllerConfiguration configuration)
        {
            this.configuration = configuration;
            loop = new SerialControllerLoop(this);
        }

        public void Start(SerialControllerLoopConfiguration loopConfiguration, ICommandConfiguration commandConfiguration, List<ISerialHardwareConfiguration> effectorConfigurations, ISerialControllerCallbacks callbacks)
        {
            lock (intentLock)
            {
                this.loopConfiguration = loopConfiguration;
                this.commandConfiguration = commandConfiguration;
                this.effectorConfigurations = effectorConfigurations;
                this.callbacks = callbacks;
                ResetIntents();
            }
            loop.Start(loopConfiguration, callbacks);
        }

        public void Stop()
        {
            loop.Stop();
        }

        /// <summary>
        /// Everything queued is dropped; the handshake is asked for again.
        /// </summary>
        private void ResetIntents()
        {
            handshakeDone = false;
            activeIntent = null;
            setupIntents.Clear();
            while (priorityIntents.TryDequeue(out _)) { }
            curveIntents = new List<ICommandIntent>();
            setupIntents.Enqueue(new CommandIntent_RequestHandshake(this, loopConfiguration.BridgeStartArguments));
        }

        /// <summary>
        /// Called by the handshake intent with the version the driver reports. Only a driver of
        /// the expected version is given its effectors; the callbacks decide what else follows.
        /// </summary>
        internal void HandleHandshakeResponse(string driverVersion)
        {
            bool versionMatches = driverVersion == loopConfiguration.BridgeStartArguments.VersionNumber;
            callbacks.OnHandshakeComplete(this, driverVersion, versionMatches);
            if (!versionMatches)
            {
                Utils.Log("ERR: driver " + Name + " reports version " + driverVersion + ", expected " + loopConfiguration.BridgeStartArguments.VersionNumber);
                return;
            }

            lock (intentLock)
            {
                handshakeDone = true;
                setupIntents.Enqueue(new CommandIntent_SyncTime(this));
                foreach (ISerialHardwareConfiguration effector in effectorConfigurations)
                {
                    setupIntents.Enqueue(effector.GetRegisterCommandIntent());
                }
            }
            loop.SetHandshakeSuccess(true);
        }

        public IExecutableCommand GetNextCommand()
        {
            lock (intentLock)
            {
                long now = SerialTime.Now;
                if (activeIntent != null)
                {
                    if (!activeIntent.IsTxComplete)
                    {
                        return Prepare(activeIntent.GetNextExecutableCommand(loopConfiguration.serialCommunicationType, commandConfiguration, now));
                    }
                    if (activeIntent.BlockStartNewCommandUntilComplete() && !activeIntent.IsRxComplete)
                    {
                        return null;
                    }
                    activeIntent = null;
                }

                if (setupIntents.Count > 0)
                {
                    // The handshake has to be answered before anything else goes out.
                    if (!handshakeDone && !(setupIntents.Peek() is CommandIntent_RequestHandshake))
                    {
                        return null;
                    }
                    return Begin(setupIntents.Dequeue(), now);
                }
                if (!handshakeDone)
                {
                    return null;
                }

                // Children reached through this driver have their commands passed on in turn.
                lock (childControllers)
                {
                    foreach (SerialController child in childControllers)
                    {
                        IExecutableCommand relayed = child.loop.GetNextQueuedRelayWrite();
                        if (relayed != null)
                        {
                            return relayed;
                        }
                    }
                }

                if (priorityIntents.TryDequeue(out ICommandIntent priority))
                {
                    return Begin(priority, now);
                }

                // Marked when it is due, as a link with no time sync (a Dynamixel bus) never sets it.
                if (!timeSyncPaused && now - lastTimeSyncMS >= configuration.TimeSyncInterval)
                {
                    lastTimeSyncMS = now;
                    return Begin(new CommandIntent_SyncTime(this), now);
                }

                return NextCurveCommand(now);
            }
        }

        private IExecutableCommand Begin(ICommandIntent intent, long now)
        {
            activeIntent = intent;
            return Prepare(intent.GetNextExecutableCommand(loopConfiguration.serialCommunicationType, commandConfiguration, now));
        }

        private IExecutableCommand Prepare(IExecutableCommand command)
        {
            if (command != null && loopConfiguration.serialCommunicationType == SerialCommunicationType.Relay)
            {
                command.MakeRelay(this);
            }
            return command;
        }

        /// <summary>
        /// Curve intents are asked in order; finished ones leave the set. With sync curves on, the
        /// packets of every intent ready now go out together in one synchronized batch.
        /// </summary>
        private IExecutableCommand NextCurveCommand(long now)
        {
            curveIntents.RemoveAll(intent => intent.IsTxComplete);
            if (curveIntents.Count == 0)
            {
                return null;
            }

            if (!loopConfiguration.TrySyncronizeCurveWrites)
            {
                foreach (ICommandIntent intent in curveIntents)
                {
                    IExecutableCommand command = intent.GetNextExecutableCommand(loopConfiguration.serialCommunicationType, commandConfiguration, now);
                    if (command != null)
                    {
                        return Prepare(command);
                    }
                }
                return null;
            }

            CommandIntent_SyncronizedCurveCommandWrapper wrapper = new CommandIntent_SyncronizedCurveCommandWrapper();
            wrapper.syncWrapperCommand = loopConfiguration.serialCommunicationType == SerialCommunicationType.Dynamixel
                ? new ExecutableCommand_DynamixelSyncWrapper("Syncronized Curves", wrapper)
                : new ExecutableCommand_BottangoSerialAPISyncWrapper("Syncronized Curves", wrapper);
            bool any = false;
            foreach (ICommandIntent intent in curveIntents)
            {
                if (intent is CommandIntent_SetBezierCurve bezier)
                {
                    bezier.SetSyncTimeWrappers(syncTimeWrapper);
                }
                IExecutableCommand command = intent.GetNextExecutableCommand(loopConfiguration.serialCommunicationType, commandConfiguration, now);
                if (command != null)
                {
                    wrapper.syncWrapperCommand.AddCommand(command);
                    any = true;
                }
            }
            if (!any)
            {
                return null;
            }
            // The relay prefix goes on the batch before it is split, so each packet carries it.
            if (loopConfiguration.serialCommunicationType == SerialCommunicationType.Relay)
            {
                wrapper.syncWrapperCommand.MakeRelay(this);
            }

            return Begin(wrapper, now);
        }

        /// <summary>
        /// Each pass of a running link: finished curves leave the set, and the loop rests a
        /// millisecond, as a USB link's loop does, so a driver does not hold a core to itself.
        /// </summary>
        public void HandleActiveLoopTick()
        {
            lock (intentLock)
            {
                curveIntents.RemoveAll(intent => intent.IsTxComplete && intent != activeIntent);
            }
            System.Threading.Thread.Sleep(1);
        }

        /// <summary>
        /// The driver rebooted: it lost its effectors and curves, so the handshake and the
        /// registrations are done again.
        /// </summary>
        public void HandleDeviceReset()
        {
            lock (intentLock)
            {
                loop.SetHandshakeSuccess(false);
                ResetIntents();
            }
            loop.ClearIncomingBuffer();
        }

        public IExecutableCommand GetStopCommand()
        {
            return new CommandIntent_Stop().GetNextExecutableCommand(loopConfiguration.serialCommunicationType, commandConfiguration, SerialTime.Now);
        }

        public void AddPriorityCommand(ICommandIntent intent)
        {
            priorityIntents.Enqueue(intent);
        }

        public void AddCurveIntent(ICommandIntent intent)
        {
            lock (intentLock)
            {
                (modifiedCurveIntents ?? curveIntents).Add(intent);
            }
        }

        /// <summary>
        /// Between Begin and End, added curves are held back and then replace the running set
        /// together, so the loop never sends half of a new set.
        /// </summary>
        public void BeginModifyCurveSet()
        {
            lock (intentLock)
            {
                modifiedCurveIntents = new List<ICommandIntent>();
            }
        }

        public void EndModifyCurveSet()
        {
            lock (intentLock)
            {
                if (modifiedCurveIntents == null)
                {
                    return;
                }
                curveIntents = modifiedCurveIntents;
                modifiedCurveIntents = null;
                syncTimeWrapper = new SyncTimeWrapper();
            }
        }

        public void SetLastTimeSyncMS(long timeMS)
        {
            lastTimeSyncMS = timeMS;
        }

        public long GetLastTimeSyncMS()
        {
            return lastTimeSyncMS;
        }

        public void PauseTimeSync()
        {
            timeSyncPaused = true;
        }

        public void ResumeTimeSync()
        {
            timeSyncPaused = false;
        }

        public string GetRelayIdentifier()
        {
            return configuration.GetPopulatedRelayControllerConfiguration().relayIdentifier;
        }

        public SerialController GetChildControllerForIdentifier(string identifier)
        {
            lock (childControllers)
            {
                return childControllers.FirstOrDefault(child => child.GetRelayIdentifier() == identifier);
            }
        }

        public void HandleResponseFromRelay(string response)
        {
            loop.EnqueRelayResponse(response);
        }
    }
}
