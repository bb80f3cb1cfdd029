/*
 * Shows and edits how one selected driver connects, for four connection types: USB serial (search
 * query or exact port), networked sockets (listen port plus this machine's IPv4 address),
 * Dynamixel (manually chosen port) and relay (six MAC bytes, an identifier and a parent
 * controller). Configure must run first because it sets the controller and metadata that every
 * other method reads. SetCommunicationType then shows the panels for the type and binds the input
 * fields to metadata fields through getter and setter lambdas. Port selection goes through begin
 * and end indication events, with a callback that stores the port and reopens the driver.
 * Controller status and undo stack events keep the labels in step with the metadata.
 */
using BotTangoSerial;
using System;
using System.Collections.Generic;
using TMPro;
using JalveVio.Core.Events;
using JalveVio.Bottango.UI;
using UnityEngine;
using UnityEngine.UI;

public class HardwareMenuDriverDetails_Port : MonoBehaviour, IHardwareMenuDriverDetailsSection, IEventResponder
{
    /// <summary>
    /// Asked to refresh its driver status display after the connection type changes.
    /// </summary>
    [SerializeField] private HardwareMenuDriverDetails_StatusAndUpload statusParent = default;

    /// <summary>
    /// Index 0 means search by query and index 1 means exact path, matching UseExactPath.
    /// </summary>
    [SerializeField] private TMP_Dropdown connectionTypeDropdown = default;
    [SerializeField] private GameObject manualConnectParent = default;
    [SerializeField] private GameObject searchConnectParent = default;
    [SerializeField] private GameObject connectionTypeParent = default;
    [SerializeField] private GameObject networkPortParent = default;
    [SerializeField] private GameObject selectedPortParent = default;

    [SerializeField] private GameObject serverIPParent = default;

    [SerializeField] private GameObject relayMacAddressInputParent = default;
    [SerializeField] private GameObject relayIdentParent = default;
    [SerializeField] private GameObject relayParentSelectParent = default;


    /// <summary>
    /// Bound to SearchQuery in the Serial case, with undo support through a command state.
    /// </summary>
    [SerializeField] private StudioStringInputField queryInput = default;

    /// <summary>
    /// Label switches between "Select Port" and "Cancel" while a port indication runs.
    /// </summary>
    [SerializeField] private TextMeshProUGUI selectPortButtonText = default;

    /// <summary>
    /// Shows LastSuccessfulPort and is refreshed when this controller's status changes.
    /// </summary>
    [SerializeField] private TextMeshProUGUI lastPortText = default;

    [SerializeField] private StudioIntInputField networkPort = default;
    [SerializeField] private TextMeshProUGUI selectedPortText = default;

    [SerializeField] private TextMeshProUGUI serverIPText = default;

    /// <summary>
    /// Six inputs are expected, one per MAC byte, indexed 0 to 5 by the relay setup loop.
    /// </summary>
    [SerializeField] private List<StudioStringInputField> relayMacAddressInputs = default;
    [SerializeField] private StudioStringInputField relayIdentInput = default;
    /// <summary>
    /// Option 0 is "None"; every later index resolves to a controller through
    /// controllerParentMapping.
    /// </summary>
    [SerializeField] private TMP_Dropdown relayParentSelectDropdown = default;


    /// <summary>
    /// Set by Configure and read by every handler, so handlers depend on Configure having run.
    /// </summary>
    private SerialControllerMetaData selectedMetaData;
    private SerialController selectedController;

    /// <summary>
    /// True from the start of a port indication until its callback fires or the user cancels; it
    /// decides whether the select button starts or cancels.
    /// </summary>
    private bool indicationInProgress = false;
    /// <summary>
    /// Registers for events for the lifetime of this object; OnDestroy removes the registration.
    /// </summary>
    public void Awake()
    {
        EventsManager.Instance.RegisterResponder(this, true);
    }

    public void OnDestroy()
    {
        // Guards against the manager no longer existing when this object is destroyed.
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    /// <summary>
    /// Looks up the metadata for the controller in the manager's table, then rebuilds the panels
    /// for its stored communication type.
    /// </summary>
    public void Configure(SerialController selectedController)
    {
        this.selectedController = selectedController;
        selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];
        SetCommunicationType(selectedMetaData.communicationType);

    }

    /// <summary>
    /// Only the query and network port inputs are paused and resumed; the relay inputs are left as
    /// they are.
    /// </summary>
    public void Pause()
    {
        queryInput.paused = true;
        networkPort.paused = true;
    }

    public void Resume()
    {
        queryInput.paused = false;
        networkPort.paused = false;
    }


    /// <summary>
    /// Each handled case sets the active state of all nine panels, so nothing from the previous
    /// type stays visible. Any other type value leaves the panels unchanged.
    /// </summary>
    public void SetCommunicationType(SerialCommunicationType communicationType)
    {
        switch (communicationType)
        {
            default:
                break;

            case SerialCommunicationType.Serial:
                {
                    SerialCommunicationType_USBSerial_MetaData usbSerialMetadata = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;

                    connectionTypeParent.SetActive(true);
                    // Set without notify so that rebuilding the panel does not run
                    // HandleConnectionTypeDropdownChanged.
                    connectionTypeDropdown.SetValueWithoutNotify(usbSerialMetadata.UseExactPath ? 1 : 0);
                    manualConnectParent.SetActive(usbSerialMetadata.UseExactPath);
                    searchConnectParent.SetActive(!usbSerialMetadata.UseExactPath);

                    networkPortParent.SetActive(false);
                    selectedPortParent.SetActive(usbSerialMetadata.UseExactPath);
                    // An empty path is shown as "None".
                    selectedPortText.text = usbSerialMetadata.SearchExactPath == string.Empty ? "None" : usbSerialMetadata.SearchExactPath;

                    queryInput.Clear();
                    // While the user types, the setter marks the metadata Paused and writes
                    // SearchQuery only when the text differs. The last two lambdas create a
                    // ControllerSearchQueryChangedCommandState for this controller and copy the
                    // entered text into its newQuery.
                    queryInput.Configure(
                        () => usbSerialMetadata.SearchQuery,
                        (x) =>
                        {
                            selectedMetaData.Paused = true;
                            if (usbSerialMetadata.SearchQuery != x)
                            {
                                usbSerialMetadata.SearchQuery = x;
                            }
                        },
                        () => new ControllerSearchQueryChangedCommandState(selectedController),
                        (x, s) => (x as ControllerSearchQueryChangedCommandState).newQuery = s);
                    // Clear above dropped the handlers of earlier configures, so one call runs on
                    // focus end.
                    queryInput.OnFocusEnd += delegate
                       {
                           // Clears the pause set while typing, then stops the driver.
                           selectedMetaData.Paused = false;
                           SerialCommsManager.Instance.StopController(selectedController);
                       };
                    // Shows the last successful port as soon as the panel is built, before any
                    // status event arrives.
                    lastPortText.text = selectedMetaData.LastSuccessfulPort;

                    serverIPParent.SetActive(false);

                    relayMacAddressInputParent.SetActive(false);
                    relayIdentParent.SetActive(false);
                    relayParentSelectParent.SetActive(false);
                }
                break;

            case SerialCommunicationType.NetworkedSockets:
                {
                    manualConnectParent.SetActive(false);
                    searchConnectParent.SetActive(false);
                    connectionTypeParent.SetActive(false);

                    networkPortParent.SetActive(true);
                    selectedPortParent.SetActive(false);

                    relayMacAddressInputParent.SetActive(false);
                    relayIdentParent.SetActive(false);
                    relayParentSelectParent.SetActive(false);

                    SerialCommunicationType_Networked_MetaData networkedMetadata =
                        selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Networked_MetaData;

                    networkPort.Clear();
                    // No undo state is made: the factory returns null and the writer does nothing.
                    networkPort.Configure(
                        () => networkedMetadata.networkPort,
                        (x) => networkedMetadata.networkPort = x,
                        () => null,
                        (x, y) => { });
                    // The driver is restarted so it listens on the new port.
                    networkPort.OnFocusEnd += () =>
                    {
                        SerialCommsManager.Instance.StopController(selectedController);
                    };

                    serverIPParent.SetActive(true);
                    // Shows the first IPv4, non-loopback address found on an interface that is up
                    // and not loopback. addressFound keeps later addresses from overwriting it. If
                    // no address matches, or if enumerating interfaces throws, the label shows
                    // "...".
                    try
                    {
                        var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                        bool addressFound = false;
                        foreach (var item in networkInterfaces)
                        {
                            if (item.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && item.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                            {
                                foreach (var ip in item.GetIPProperties().UnicastAddresses)
                                {
                                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                        && !System.Net.IPAddress.IsLoopback(ip.Address)
                                        && !addressFound
                                        )
                                    {
                                        serverIPText.text = ip.Address.ToString();
                                        addressFound = true;
                                    }
                                }
                            }
                        }

                        if (!addressFound)
                        {
                            serverIPText.text = "...";
                        }
                    }
                    catch
                    {
                        serverIPText.text = "...";
                    }

                    
                }
                break;

            case SerialCommunicationType.Dynamixel:
                {
                    SerialCommunicationType_Dynamixel_MetaData dynamixelMetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData;

                    searchConnectParent.SetActive(false);
                    connectionTypeParent.SetActive(false);

                    networkPortParent.SetActive(false);

                    manualConnectParent.SetActive(true);
                    selectedPortParent.SetActive(true);
                    // Dynamixel has only the manual path; an empty desiredPort is shown as "None".
                    selectedPortText.text = dynamixelMetaData.desiredPort == string.Empty ? "None" : dynamixelMetaData.desiredPort;

                    serverIPParent.SetActive(false);

                    relayMacAddressInputParent.SetActive(false);
                    relayIdentParent.SetActive(false);
                    relayParentSelectParent.SetActive(false);
                }
                break;

            case SerialCommunicationType.Relay:
                {
                    relayMacAddressInputParent.SetActive(true);
                    relayIdentParent.SetActive(true);
                    relayParentSelectParent.SetActive(true);

                    manualConnectParent.SetActive(false);
                    searchConnectParent.SetActive(false);
                    connectionTypeParent.SetActive(false);

                    networkPortParent.SetActive(false);
                    selectedPortParent.SetActive(false);

                    serverIPParent.SetActive(false);

                    relayIdentInput.Clear();
                    // Binds the relay identifier directly to the metadata without an undo state.
                    relayIdentInput.Configure(
                        () => selectedMetaData.relayIdentifier,
                        (x) => selectedMetaData.relayIdentifier = x,
                        () => null,
                        (x, y) => { });

                    // The loop copies i into index so each closure reads and writes its own byte
                    // rather than the loop's final value. The getter shows a byte as two hex
                    // digits, for example 10 as "0A". The setter parses hex, so "0A" stores 10.
                    // Text that does not parse, or that exceeds a byte such as "1FF", throws
                    // inside the try and leaves the stored byte unchanged.
                    for (int i = 0; i < 6; i++)
                    {
                        int index = i;
                        relayMacAddressInputs[index].Clear();
                        relayMacAddressInputs[index].Configure(
                            () => selectedMetaData.relayMacAddress[index].ToString("X2"),
                            (x) =>
                            {
                                byte b = 0;
                                try
                                {
                                    b = Convert.ToByte(x, 16);
                                    selectedMetaData.relayMacAddress[index] = b;
                                }
                                catch { }
                            },
                            () => null,
                            (x, y) => { });
                    }

                    // Rebuilds the parent list with "None" at 0, then every controller except the
                    // selected one, so a driver cannot be its own parent. Example: controllers A
                    // (selected), B and C give options None, B, C and mapping 1→B, 2→C; if the
                    // current parent is C, the dropdown shows 2. With no matching parent, it stays
                    // at 0.
                    relayParentSelectDropdown.ClearOptions();
                    controllerParentMapping = new Dictionary<int, SerialController>();

                    List<string> dropdownOptions = new List<string>();
                    dropdownOptions.Add("None");

                    int value = 1;
                    int selectedValue = 0;
                    foreach (SerialController controller in SerialCommsManager.Instance.GetAllControllers())
                    {
                        if (controller != selectedController)
                        {
                            dropdownOptions.Add(controller.Name);
                            controllerParentMapping.Add(value, controller);

                            if (SerialCommsManager.Instance.GetControllerForMetadata(selectedMetaData.parentControllerMetadata) == controller)
                            {
                                selectedValue = value;
                            }

                            value++;
                        }
                    }
                    relayParentSelectDropdown.AddOptions(dropdownOptions);
                    // Set without notify so that rebuilding does not call
                    // HandleSelectParentController.
                    relayParentSelectDropdown.SetValueWithoutNotify(selectedValue);
                }
                break;
        }
    }




    /// <summary>
    /// Toggle for the select port button, acting only for Serial and Dynamixel. Starting clears the
    /// stored port, stops the driver and sends a begin event whose callback receives the chosen
    /// port name. Pressing again cancels: it ends indication and resets the button. The port stays
    /// empty and the driver stays stopped until a new selection is made.
    /// </summary>
    public void HandleManualSelect()
    {
        if (!indicationInProgress)
        {
            switch (selectedMetaData.communicationType)
            {
                case SerialCommunicationType.Serial:
                    SerialCommunicationType_USBSerial_MetaData usbMetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
                    usbMetaData.SearchExactPath = string.Empty;
                    SerialCommsManager.Instance.StopController(selectedController);
                    selectPortButtonText.text = "Cancel";
                    EventsManager.Instance.SendEvent(new UIEvent_PortIndicationBegun((string portName) =>
                    {
                        // The callback ends indication itself, stores the reported port, resets
                        // the button (an empty name shows as "None") and opens the driver on the port.
                        EventsManager.Instance.SendEvent(new UIEvent_PortIndicationEnd());
                        {
                            usbMetaData.SearchExactPath = portName;
                            selectPortButtonText.text = "Select Port";
                            indicationInProgress = false;
                            selectedPortText.text = usbMetaData.SearchExactPath == string.Empty ? "None" : usbMetaData.SearchExactPath;
                        }
                        SerialCommsManager.Instance.AttemptOpenSerialController(selectedController);
                    }));
                    // Set after the begin event is sent; the callback sets it back to false.
                    indicationInProgress = true;
                    break;

                case SerialCommunicationType.Dynamixel:
                    SerialCommunicationType_Dynamixel_MetaData dynamixel_MetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData;
                    dynamixel_MetaData.desiredPort = string.Empty;
                    SerialCommsManager.Instance.StopController(selectedController);
                    selectPortButtonText.text = "Cancel";
                    EventsManager.Instance.SendEvent(new UIEvent_PortIndicationBegun((string portName) =>
                    {
                        EventsManager.Instance.SendEvent(new UIEvent_PortIndicationEnd());
                        {
                            dynamixel_MetaData.desiredPort = portName;
                            selectPortButtonText.text = "Select Port";
                            indicationInProgress = false;
                            selectedPortText.text = dynamixel_MetaData.desiredPort == string.Empty ? "None" : dynamixel_MetaData.desiredPort;
                        }
                        SerialCommsManager.Instance.AttemptOpenSerialController(selectedController);
                    }));
                    // As in the Serial case, the callback clears this flag when the port arrives.
                    indicationInProgress = true;
                    break;
            }
        }
        else
        {
            EventsManager.Instance.SendEvent(new UIEvent_PortIndicationEnd());
            selectPortButtonText.text = "Select Port";
            indicationInProgress = false;
        }
    }


    /// <summary>
    /// Ignores non-serial drivers and selections equal to the current mode.
    /// </summary>
    public void HandleConnectionTypeDropdownChanged(int dropdownValue)
    {
        if (selectedMetaData.communicationType != SerialCommunicationType.Serial)
            return;

        SerialCommunicationType_USBSerial_MetaData usbMetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
        if ((dropdownValue == 1 && usbMetaData.UseExactPath) ||
            (dropdownValue == 0 && !usbMetaData.UseExactPath))
            return; //no real change

        // Created before the metadata changes; newUseExact is filled in and the state registered
        // with StudioUndo only after the change is applied.
        ControllerSearchTypeChangedCommandState commandState = new ControllerSearchTypeChangedCommandState(selectedController);

        usbMetaData.UseExactPath = dropdownValue == 1;
        if (dropdownValue == 0)
        {
            // Switching to search mode drops any exact path, so a later switch back to exact path
            // starts at "None".
            usbMetaData.SearchExactPath = string.Empty;
        }

        // Stopping and then reopening makes the driver reconnect under the new search mode.
        SerialCommsManager.Instance.StopController(selectedController);

        manualConnectParent.SetActive(usbMetaData.UseExactPath);
        searchConnectParent.SetActive(!usbMetaData.UseExactPath);
        selectedPortParent.SetActive(usbMetaData.UseExactPath);

        SerialCommsManager.Instance.AttemptOpenSerialController(selectedController);

        statusParent.UpdateForDriverStatus();

        commandState.newUseExact = dropdownValue == 1;
        StudioUndo.Instance.RegisterCommandState(commandState);
    }



    /// <summary>
    /// A status change for this controller refreshes the last port label; status changes for other
    /// controllers are ignored. A search type undo stack change that is not Invalidated re-reads
    /// the USB metadata, so the panels, port label and dropdown match the value the undo stack
    /// restored.
    /// </summary>
    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ControllerStatusChanged statusChange)
        {
            if (statusChange.serialController != selectedController)
                return;

            lastPortText.text = selectedMetaData.LastSuccessfulPort;
        }
        else if (baseEvent is UIEvent_UndoStackChanged undoStackChanged)
        {
            if (undoStackChanged.commandState is ControllerSearchTypeChangedCommandState &&
               undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Invalidated &&
               selectedMetaData.communicationType == SerialCommunicationType.Serial)
            {
                SerialCommunicationType_USBSerial_MetaData usbMetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;

                manualConnectParent.SetActive(usbMetaData.UseExactPath);
                searchConnectParent.SetActive(!usbMetaData.UseExactPath);
                selectedPortParent.SetActive(usbMetaData.UseExactPath);
                selectedPortText.text = usbMetaData.SearchExactPath == string.Empty ? "None" : usbMetaData.SearchExactPath;
                // Set without notify so that re-syncing does not register another undo step.
                connectionTypeDropdown.SetValueWithoutNotify(usbMetaData.UseExactPath ? 1 : 0);
            }
        }
    }

    /// <summary>
    /// Maps dropdown index to controller. It is rebuilt in the Relay case and never holds index 0,
    /// which stands for no parent.
    /// </summary>
    private Dictionary<int, SerialController> controllerParentMapping = new Dictionary<int, SerialController>();

    /// <summary>
    /// Index 0 clears the parent and sets the relay type to None. Any other index stores the mapped
    /// controller's metadata as the parent and sets the relay type to ESPNOW.
    /// </summary>
    public void HandleSelectParentController(int value)
    {
        if(value == 0)
        {
            selectedMetaData.parentControllerMetadata = null;
            selectedMetaData.relayCommunicationType = RelayCommunicationType.None;
        }
        else
        {
            selectedMetaData.parentControllerMetadata = SerialCommsManager.Instance.controllerMetaData[controllerParentMapping[value]];
            selectedMetaData.relayCommunicationType = RelayCommunicationType.ESPNOW;
        }
        
    }
}
