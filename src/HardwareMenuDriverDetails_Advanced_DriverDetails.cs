/*
 * Shows a driver's advanced details. Every driver gets a live-on-launch toggle. Serial,
 * NetworkedSockets and Relay drivers also get a version label and an audio keyframe dropdown, and
 * Dynamixel drivers get a verbose log toggle. Configure reads the controller's metadata from
 * SerialCommsManager and lays out the rows. The setters write into that metadata and push a
 * command state to StudioUndo, and they stop the controller for the verbose log and keyframe
 * settings. HandleEvent watches undo and redo of those command states and sets the controls back
 * from metadata.
 */
using JalveVio.Bottango;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using UnityEngine;

public class HardwareMenuDriverDetails_Advanced_DriverDetails : MonoBehaviour, IHardwareMenuDriverDetailsSection, IEventResponder
{
    [SerializeField] private JalveVioToggle driverLiveOnLaunchToggle;
    [SerializeField] private GameObject versionParent;
    [SerializeField] private TMPro.TextMeshProUGUI versionText;
    [SerializeField] private GameObject dynamixelVerboseLogParent;
    [SerializeField] private JalveVioToggle dynamixelVerboseLogToggle;
    [SerializeField] private GameObject keyframeTypeParent;
    [SerializeField] private TMPro.TMP_Dropdown keyframeTypeDropdown;

    /// <summary>
    /// Configure sets these, so it must run before any setter or undo event uses them.
    /// </summary>
    private SerialControllerMetaData selectedMetaData;
    private BotTangoSerial.SerialController selectedController;

    public void Awake()
    {
        EventsManager.Instance.RegisterResponder(this);
    }

    public void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void Configure(BotTangoSerial.SerialController selectedController)
    {
        this.selectedController = selectedController;
        this.selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];
        SetCommunicationType(selectedMetaData.communicationType);
        // Live on launch applies to every communication type, so it is set outside the switch.
        driverLiveOnLaunchToggle.SetState(selectedMetaData.LiveOnLaunch);
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_UndoStackChanged undoStackChanged)
        {
            // Pushes are skipped. The verbose log and keyframe branches also require the command
            // to belong to the selected controller, but the live-on-launch branch does not check
            // the controller.
            if (undoStackChanged.commandState is ControllerLiveOnLaunchChangedCommandState && undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Pushed)
            {
                driverLiveOnLaunchToggle.SetState(selectedMetaData.LiveOnLaunch, true);
            }
            else
            if (undoStackChanged.commandState is ControllerDynamixeVerboseLogCommandState verboseLogState && undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Pushed && verboseLogState.controller == selectedController)
            {
                dynamixelVerboseLogToggle.SetState((selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).verboseLog, true);
            }
            else
            if (undoStackChanged.commandState is ControllerAudioKeyframeTypeChangedCommandState keyframeTypeState && undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Pushed && keyframeTypeState.controller == selectedController)
            {
                // Any keyframe type other than 0 is shown as dropdown index 1.
                keyframeTypeDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.audioKeyframeType == 0 ? 0 : 1);
                // Undoing or redoing a keyframe type stops the controller, just as SetKeyframeType
                // does.
                SerialCommsManager.Instance.StopController(selectedController);
            }
        }
    }

    /// <summary>
    /// This section has no text fields to pause, so Pause and Resume do nothing.
    /// </summary>
    public void Pause() { }

    public void Resume() { }

    public void SetCommunicationType(SerialCommunicationType communicationType)
    {
        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:
                versionParent.SetActive(true);
                // The version label is a fixed string and is shown only for these three types.
                versionText.text = "0.7.0a1";
                dynamixelVerboseLogParent.SetActive(false);
                keyframeTypeParent.SetActive(true);
                keyframeTypeDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.audioKeyframeType == 0 ? 0 : 1);
                break;

            case SerialCommunicationType.Dynamixel:
                versionParent.SetActive(false);
                keyframeTypeParent.SetActive(false);
                dynamixelVerboseLogParent.SetActive(true);
                dynamixelVerboseLogToggle.SetState((selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).verboseLog, false);
                break;
        }
    }

    public void SetDynamixelVerboseLog(bool verbose)
    {
        (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).verboseLog = verbose;
        // The old value is passed as the inverse of the new one.
        StudioUndo.Instance.RegisterCommandState(new ControllerDynamixeVerboseLogCommandState(selectedController, !verbose, verbose));
        SerialCommsManager.Instance.StopController(selectedController);
    }

    public void HandleDriverLiveOnLaunch(bool value)
    {
        // The command state is built before LiveOnLaunch is written, and newValue is filled in
        // afterwards. No controller stop follows.
        ControllerLiveOnLaunchChangedCommandState commandState = new ControllerLiveOnLaunchChangedCommandState(selectedController);
        selectedMetaData.LiveOnLaunch = value;
        commandState.newValue = value;

        StudioUndo.Instance.RegisterCommandState(commandState);
    }

    public void SetKeyframeType(int value)
    {
        var oldType = selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.audioKeyframeType;
        // The dropdown index is cast straight to AudioKeyframeType, while the display maps any
        // nonzero type back to index 1.
        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.audioKeyframeType = (SharedBottangoSerialAPIMetaData.AudioKeyframeType)value;

        StudioUndo.Instance.RegisterCommandState(
            new ControllerAudioKeyframeTypeChangedCommandState(selectedController, oldType, (SharedBottangoSerialAPIMetaData.AudioKeyframeType)value));
        SerialCommsManager.Instance.StopController(selectedController);
    }
}
