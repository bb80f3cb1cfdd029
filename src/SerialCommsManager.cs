using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Owns the project's drivers: their settings, their links, and the master live switch. A driver
/// is started only while master live is on and the driver itself is not disabled. What the loop
/// threads report is applied on the frame thread.
/// </summary>
public class SerialCommsManager : MonoBehaviour, IEventResponder, ISerialControllerCallbacks
{
    /// <summary>
    /// The driver version a board must answer the handshake with, and the serial API it is asked
    /// for.
    /// </summary>
    public const string DRIVER_VERSION = "0.7.0a1";
    public const int API_VERSION = 1;

    private static SerialCommsManager _instance;
    public static SerialCommsManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<SerialCommsManager>();
            }
            return _instance;
        }
    }

    public bool live;

    public Dictionary<SerialController, SerialControllerMetaData> controllerMetaData = new Dictionary<SerialController, SerialControllerMetaData>();

    private readonly List<SerialController> controllers = new List<SerialController>();
    private readonly HashSet<SerialController> closingControllers = new HashSet<SerialController>();
    private readonly HashSet<SerialController> reopenWhenClosed = new HashSet<SerialController>();
    private readonly ConcurrentQueue<Action> frameActions = new ConcurrentQueue<Action>();

    private static readonly SerialControllerStatus[] RUNNING_STATUSES =
    {
        SerialControllerStatus.WaitingForNetworkConnection,
        SerialControllerStatus.WaitingForHandshake,
        SerialControllerStatus.Connected,
        SerialControllerStatus.Resetting,
        SerialControllerStatus.NotAcceptingCommands
    };

    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    /// <summary>
    /// Loops started and not yet ended; a loop ends on its own thread after it sent STOP.
    /// </summary>
    private int runningLoops;

    /// <summary>
    /// Closing the studio stops every driver and waits a moment for their loops to send STOP and
    /// let their ports go.
    /// </summary>
    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
        foreach (SerialController controller in controllers)
        {
            controller.Stop();
        }
        SpinWait.SpinUntil(() => Volatile.Read(ref runningLoops) == 0, 3000);
    }

    private void Update()
    {
        while (frameActions.TryDequeue(out Action action))
        {
            action();
        }
    }

    #region drivers
    public List<SerialController> GetAllControllers()
    {
        return new List<SerialController>(controllers);
    }

    public SerialController GetDefaultController()
    {
        return controllers.FirstOrDefault();
    }

    public SerialController CreateController(string name)
    {
        return AddController(new SerialControllerMetaData(name), controllers.Count);
    }

    /// <summary>
    /// Adds a driver with the given settings at the given place in the list, and starts it if it
    /// should be live.
    /// </summary>
    public SerialController AddController(SerialControllerMetaData metaData, int index)
    {
        SerialController controller = new SerialController(metaData.GenerateConfiguration());
        controllerMetaData[controller] = metaData;
        controllers.Insert(Math.Clamp(index, 0, controllers.Count), controller);
        EventsManager.Instance.SendEvent(new UIEvent_ControllerCreated(controller));
        AttemptOpenSerialController(controller);
        return controller;
    }

    /// <summary>
    /// Stops and removes a driver. Its effectors stay listed in its settings (so an undo can put
    /// them back) and, when asked, move to the default driver for each of them. Returns them.
    /// </summary>
    public List<IHardwareEffector> DeleteController(SerialController controller, bool reassignEffectors, bool sendEvent)
    {
        StopController(controller, false);
        controllers.Remove(controller);
        List<IHardwareEffector> effectors = new List<IHardwareEffector>(controllerMetaData[controller].Effectors);
        if (reassignEffectors)
        {
            foreach (IHardwareEffector effector in effectors)
            {
                effector.RegisterWithSerialController(GetDefaultControllerForHardwareEffector(effector, true, controller));
            }
        }
        if (sendEvent)
        {
            EventsManager.Instance.SendEvent(new UIEvent_ControllerDestroyed(controller));
        }
        return effectors;
    }

    /// <summary>
    /// Puts a deleted driver back at its place in the list, with the settings it kept, and starts it
    /// if it should be live.
    /// </summary>
    public void RestoreController(SerialController controller, int index)
    {
        controllers.Insert(Math.Clamp(index, 0, controllers.Count), controller);
        EventsManager.Instance.SendEvent(new UIEvent_ControllerCreated(controller));
        AttemptOpenSerialController(controller);
    }
    #endregion

    /// <summary>
    /// Puts an effector on a driver, registering it on the board at once when the driver runs.
    /// </summary>
    public void RegisterEffector(IHardwareEffector effector, SerialController controller)
    {
        controllerMetaData[controller].AddEffector(effector);
        if (controller.IsStarted)
        {
            controller.AddPriorityCommand(effector.GenerateSerialHardwareConfiguration(null).GetRegisterCommandIntent());
        }
    }

    /// <summary>
    /// Takes an effector off its driver, deregistering it on the board when the driver runs.
    /// </summary>
    public void DeregisterEffector(IHardwareEffector effector)
    {
        SerialController controller = GetControllerForHardwareEffector(effector);
        if (controller == null)
        {
            return;
        }
        controllerMetaData[controller].RemoveEffector(effector);
        if (controller.IsStarted)
        {
            controller.AddPriorityCommand(effector.GenerateSerialHardwareConfiguration(null).GetDeregisterCommandIntent());
        }
    }

    #region lookups
    public SerialController GetControllerForHardwareEffector(IHardwareEffector effector)
    {
        return controllers.FirstOrDefault(controller => controllerMetaData[controller].Effectors.Contains(effector));
    }

    /// <summary>
    /// The first driver, other than the excluded one, whose link type can carry the effector. With
    /// none, a new compatible driver is made when asked for.
    /// </summary>
    public SerialController GetDefaultControllerForHardwareEffector(IHardwareEffector effector, bool createIfNone, SerialController excluded)
    {
        SerialController found = controllers.FirstOrDefault(controller => controller != excluded && controllerMetaData[controller].CanRegisterEffector(effector));
        if (found == null && createIfNone)
        {
            SerialControllerMetaData metaData = new SerialControllerMetaData("New Driver");
            if (!metaData.CanRegisterEffector(effector))
            {
                metaData.SetCommunicationType(SerialCommunicationType.Dynamixel, false, null);
            }
            found = AddController(metaData, controllers.Count);
        }
        return found;
    }

    public SerialController GetControllerForPortName(string portName)
    {
        return controllers.FirstOrDefault(controller => controller.IsStarted && controllerMetaData[controller].LastOpenedPort == portName);
    }

    public SerialController GetControllerForMetadata(SerialControllerMetaData metaData)
    {
        return controllers.FirstOrDefault(controller => controllerMetaData[controller] == metaData);
    }

    public SerialController GetControllerForControllerName(string name, bool caseSensitive)
    {
        StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return controllers.FirstOrDefault(controller => string.Equals(controller.Name, name, comparison));
    }
    #endregion

    #region live
    public void SetLive(bool isLive)
    {
        live = isLive;
        EventsManager.Instance.SendEvent(new UIEvent_MasterLiveStateChanged(isLive));
        foreach (SerialController controller in controllers)
        {
            if (isLive)
            {
                AttemptOpenSerialController(controller);
            }
            else
            {
                StopController(controller, false);
                SetStatus(controller, SerialControllerStatus.MasterNotLive);
            }
        }
    }

    public void SetControllerLive(SerialController controller, bool isLive)
    {
        controllerMetaData[controller].Disabled = !isLive;
        if (isLive)
        {
            AttemptOpenSerialController(controller);
        }
        else
        {
            StopController(controller, false);
            SetStatus(controller, live ? SerialControllerStatus.ControllerNotLive : SerialControllerStatus.MasterNotLive);
        }
    }

    /// <summary>
    /// Asks a running driver's loop to end; it sends STOP and closes its link on its own thread.
    /// A driver stopped to take new settings opens again with them once its loop has closed (at
    /// once when it was not running); one stopped to go off line does not.
    /// </summary>
    public void StopController(SerialController controller, bool reopen = true)
    {
        if (controller.IsStarted)
        {
            closingControllers.Add(controller);
            controller.Stop();
        }
        if (reopen)
        {
            AttemptOpenSerialController(controller);
        }
        else
        {
            reopenWhenClosed.Remove(controller);
        }
    }

    /// <summary>
    /// Every driver drops the curves it was given, and a running one tells its board to stop
    /// those it already has.
    /// </summary>
    public void StopAllMovement()
    {
        foreach (SerialController controller in controllers)
        {
            controller.BeginModifyCurveSet();
            controller.EndModifyCurveSet();
            if (controller.IsStarted)
            {
                controller.AddPriorityCommand(new CommandIntent_Stop());
            }
        }
    }

    /// <summary>
    /// Closes and opens every driver again.
    /// </summary>
    public void RefreshBoltConnection()
    {
        foreach (SerialController controller in controllers)
        {
            StopController(controller);
        }
    }

    /// <summary>
    /// Starts a driver's link when it should be live, or says in its status why it can't. A driver
    /// whose search query is being typed (paused) waits for the edit to end.
    /// </summary>
    public void AttemptOpenSerialController(SerialController controller)
    {
        SerialControllerMetaData metaData = controllerMetaData[controller];
        if (!live)
        {
            SetStatus(controller, SerialControllerStatus.MasterNotLive);
            return;
        }
        if (metaData.Disabled)
        {
            SetStatus(controller, SerialControllerStatus.ControllerNotLive);
            return;
        }
        if (closingControllers.Contains(controller))
        {
            reopenWhenClosed.Add(controller);
            SetStatus(controller, SerialControllerStatus.PortStillClosing);
            return;
        }
        if (controller.IsStarted || metaData.Paused)
        {
            return;
        }

        IBridgeStartArguments startArguments;
        SerialControllerStatus startStatus = SerialControllerStatus.WaitingForHandshake;
        SharedBottangoSerialAPIMetaData shared = metaData.communicationTypeMetaData.sharedSerialAPIMetadata;
        switch (metaData.communicationType)
        {
            case SerialCommunicationType.Serial:
                SerialCommunicationType_USBSerial_MetaData usb = metaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
                string portName = FindUSBPort(controller, usb, out SerialControllerStatus failure);
                if (portName == null)
                {
                    SetStatus(controller, failure);
                    return;
                }
                startArguments = new BridgeStartArguments_Serial() { portName = portName, baudRate = usb.BaudRate, VersionNumber = DRIVER_VERSION, APIVersion = API_VERSION, AllowSyncCurves = shared.allowSyncCurves };
                break;
            case SerialCommunicationType.NetworkedSockets:
                int networkPort = (metaData.communicationTypeMetaData as SerialCommunicationType_Networked_MetaData).networkPort;
                SerialControllerStatus collision = PortCollision(controller, networkPort.ToString());
                if (collision != SerialControllerStatus.Connected)
                {
                    SetStatus(controller, collision);
                    return;
                }
                startArguments = new BridgeStartArguments_Networked() { port = networkPort, VersionNumber = DRIVER_VERSION, APIVersion = API_VERSION, AllowSyncCurves = shared.allowSyncCurves };
                startStatus = SerialControllerStatus.WaitingForNetworkConnection;
                break;
            case SerialCommunicationType.Relay:
                SerialController parent = GetControllerForMetadata(metaData.parentControllerMetadata);
                if (parent == null)
                {
                    SetStatus(controller, SerialControllerStatus.NoPort);
                    return;
                }
                // A child opens once its parent is connected; the parent's handshake opens it.
                if (controllerMetaData[parent].Status != SerialControllerStatus.Connected)
                {
                    SetStatus(controller, SerialControllerStatus.WaitingForHandshake);
                    return;
                }
                lock (parent.childControllers)
                {
                    if (!parent.childControllers.Contains(controller))
                    {
                        parent.childControllers.Add(controller);
                    }
                }
                startArguments = new BridgeStartArguments_Relay() { parentController = parent, childController = controller, VersionNumber = DRIVER_VERSION, APIVersion = API_VERSION, AllowSyncCurves = shared != null && shared.allowSyncCurves };
                break;
            default:
                SerialCommunicationType_Dynamixel_MetaData dynamixel = metaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData;
                startArguments = new BridgeStartArguments_Dynamixel() { portName = dynamixel.desiredPort, baudRate = dynamixel.baudRate, verbose = dynamixel.verboseLog };
                break;
        }

        SerialControllerLoopConfiguration loopConfiguration = metaData.GenerateLoopConfiguration(startArguments);
        metaData.LastOpenedPort = loopConfiguration.portDisplayName;
        SetStatus(controller, startStatus);
        List<ISerialHardwareConfiguration> effectors = metaData.Effectors.Select(effector => effector.GenerateSerialHardwareConfiguration(null)).ToList();
        Interlocked.Increment(ref runningLoops);
        controller.Start(loopConfiguration, metaData.GenerateCommandConfiguration(controller, false), effectors, this);
    }

    /// <summary>
    /// A USB driver's port: its exact path, or the one port whose path holds its search query.
    /// </summary>
    private string FindUSBPort(SerialController controller, SerialCommunicationType_USBSerial_MetaData usb, out SerialControllerStatus failure)
    {
        List<string> ports = SerialPortsUtility.GetAllPossiblePorts();
        string portName;
        if (usb.UseExactPath)
        {
            if (!ports.Contains(usb.SearchExactPath))
            {
                failure = SerialControllerStatus.BadExactPort;
                return null;
            }
            portName = usb.SearchExactPath;
        }
        else
        {
            if (string.IsNullOrEmpty(usb.SearchQuery))
            {
                failure = SerialControllerStatus.EmptyQuery;
                return null;
            }
            List<string> hits = ports.Where(port => port.Contains(usb.SearchQuery)).ToList();
            if (hits.Count == 0)
            {
                failure = SerialControllerStatus.NoPort;
                return null;
            }
            if (hits.Count > 1)
            {
                failure = SerialControllerStatus.MultipleQueryHits;
                return null;
            }
            portName = hits[0];

            // Another live USB driver searching for the same port would take it too.
            foreach (SerialController other in controllers)
            {
                SerialControllerMetaData otherMetaData = controllerMetaData[other];
                if (other != controller && !otherMetaData.Disabled && otherMetaData.communicationTypeMetaData is SerialCommunicationType_USBSerial_MetaData otherUsb
                    && !otherUsb.UseExactPath && !string.IsNullOrEmpty(otherUsb.SearchQuery) && portName.Contains(otherUsb.SearchQuery))
                {
                    failure = SerialControllerStatus.CollidedQuery;
                    return null;
                }
            }
        }

        failure = PortCollision(controller, portName);
        return failure == SerialControllerStatus.Connected ? portName : null;
    }

    /// <summary>
    /// Whether another driver holds the port: running on it, or still closing it. Connected means
    /// the port is free.
    /// </summary>
    private SerialControllerStatus PortCollision(SerialController controller, string portName)
    {
        foreach (SerialController other in controllers)
        {
            if (other == controller || controllerMetaData[other].LastOpenedPort != portName)
            {
                continue;
            }
            if (closingControllers.Contains(other))
            {
                return SerialControllerStatus.PortIsBusy;
            }
            if (other.IsStarted)
            {
                return SerialControllerStatus.CollidedController;
            }
        }
        return SerialControllerStatus.Connected;
    }

    private void SetStatus(SerialController controller, SerialControllerStatus status)
    {
        if (!controllerMetaData.ContainsKey(controller))
        {
            return;
        }
        controllerMetaData[controller].Status = status;
        EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(controller, status));
    }
    #endregion

    #region loop callbacks, run on the frame thread
    public void OnHandshakeComplete(SerialController controller, string driverVersion, bool versionMatches)
    {
        frameActions.Enqueue(() =>
        {
            SerialControllerMetaData metaData = controllerMetaData[controller];
            metaData.DriverVersion = driverVersion;
            metaData.AcceptingCommands = versionMatches;
            if (versionMatches)
            {
                metaData.LastSuccessfulPort = metaData.LastOpenedPort;
            }
            SetStatus(controller, versionMatches ? SerialControllerStatus.Connected : SerialControllerStatus.BadVersion);
            if (!versionMatches)
            {
                StopController(controller, false);
                return;
            }
            foreach (SerialController child in controllers.Where(other => controllerMetaData[other].parentControllerMetadata == metaData).ToList())
            {
                AttemptOpenSerialController(child);
            }
        });
    }

    public void OnError(SerialController controller, Exception exception, bool fatal)
    {
        frameActions.Enqueue(() =>
        {
            // A driver being stopped may trip over its own stop on the way out; its status is
            // already what the stop set.
            if (exception is ThreadInterruptedException || !controllerMetaData.ContainsKey(controller) || closingControllers.Contains(controller))
            {
                return;
            }
            controllerMetaData[controller].errorString = exception.Message;
            switch (exception)
            {
                case HandshakeTimeoutException _:
                    SetStatus(controller, SerialControllerStatus.HandshakeTimedOut);
                    break;
                case CommandUndeliverableException _:
                    SetStatus(controller, SerialControllerStatus.CommandUndelivered);
                    break;
                case DeviceResetException _:
                    SetStatus(controller, SerialControllerStatus.Resetting);
                    break;
                case SerialDeviceException _ when fatal:
                    SetStatus(controller, SerialControllerStatus.CantOpenPort);
                    break;
                default:
                    if (fatal)
                    {
                        SetStatus(controller, SerialControllerStatus.MiscError);
                    }
                    break;
            }
        });
    }

    public void OnControllerStopped(SerialController controller, string portDisplayName)
    {
        Interlocked.Decrement(ref runningLoops);
        frameActions.Enqueue(() =>
        {
            closingControllers.Remove(controller);
            if (!controllerMetaData.ContainsKey(controller))
            {
                return;
            }
            SerialControllerMetaData metaData = controllerMetaData[controller];
            if (RUNNING_STATUSES.Contains(metaData.Status))
            {
                SetStatus(controller, !live ? SerialControllerStatus.MasterNotLive : metaData.Disabled ? SerialControllerStatus.ControllerNotLive : SerialControllerStatus.MiscError);
            }
            Utils.Log("Driver " + controller.Name + " stopped on " + portDisplayName);

            if (reopenWhenClosed.Remove(controller))
            {
                AttemptOpenSerialController(controller);
            }
            foreach (SerialController waiting in controllers.Where(other => controllerMetaData[other].Status == SerialControllerStatus.PortIsBusy).ToList())
            {
                AttemptOpenSerialController(waiting);
            }
        });
    }

    public void OnIncomingRequest(SerialController controller, string request)
    {
        frameActions.Enqueue(() => new IncomingRequestHandler().HandleRequest(request));
    }

    public void OnEffectorSyncComplete(SerialController controller, string effectorIdentifier)
    {
        Utils.Log("Effector " + effectorIdentifier + " on " + controller.Name + " is in sync");
    }
    #endregion

    #region project
    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening)
        {
            foreach (SerialController controller in GetAllControllers())
            {
                DeleteController(controller, false, true);
            }
        }
        else if (baseEvent is UIEvent_NewProjectLoaded)
        {
            CreateController("New Driver");
        }
        else if (baseEvent is UIEvent_FileOpened opened)
        {
            if (opened.project["drivers"] is JArray drivers)
            {
                foreach (JObject driver in drivers)
                {
                    SerialControllerMetaData metaData = ReadMetaData(driver);
                    metaData.Disabled = !metaData.LiveOnLaunch;
                    AddController(metaData, controllers.Count);
                }
            }
            if (controllers.Count == 0)
            {
                CreateController("New Driver");
            }
        }
    }

    /// <summary>
    /// A saved driver; its link settings are read as the kind its communicationType names, and a
    /// relay child's parent is the driver loaded before it under the parent's name. Its effectors
    /// come from the parts that name it.
    /// </summary>
    private SerialControllerMetaData ReadMetaData(JObject saved)
    {
        JObject driver = (JObject)saved.DeepClone();
        JToken comms = driver["communicationTypeMetaData"];
        driver.Remove("communicationTypeMetaData");
        driver.Remove("Effectors");
        driver.Remove("parentControllerMetadata");
        SerialControllerMetaData metaData = driver.ToObject<SerialControllerMetaData>();
        string parentName = (string)saved["parentControllerMetadata"]?["Name"];
        if (parentName != null)
        {
            metaData.parentControllerMetadata = controllerMetaData.Values.FirstOrDefault(parent => parent.Name == parentName);
        }
        metaData.Effectors = new List<IHardwareEffector>();
        switch (metaData.communicationType)
        {
            case SerialCommunicationType.NetworkedSockets:
                SerialCommunicationType_Networked_MetaData networked = new SerialCommunicationType_Networked_MetaData(null);
                Populate(comms, networked);
                metaData.communicationTypeMetaData = networked;
                break;
            case SerialCommunicationType.Dynamixel:
                metaData.communicationTypeMetaData = comms?.ToObject<SerialCommunicationType_Dynamixel_MetaData>() ?? new SerialCommunicationType_Dynamixel_MetaData();
                break;
            default:
                SerialCommunicationType_USBSerial_MetaData usb = new SerialCommunicationType_USBSerial_MetaData(null);
                Populate(comms, usb);
                metaData.communicationTypeMetaData = usb;
                break;
        }
        return metaData;
    }

    private static void Populate(JToken saved, object target)
    {
        if (saved != null)
        {
            new Newtonsoft.Json.JsonSerializer().Populate(saved.CreateReader(), target);
        }
    }
    #endregion
}
