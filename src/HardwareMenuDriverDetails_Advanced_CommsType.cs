/*
 * Shows a controller's baud-rate and maximum-message-length inputs in the details panel, based on
 * its communication type. Configure stores the controller and its metadata, then calls
 * SetCommunicationType. Each type case shows or hides the baud-rate and message-length rows,
 * clears the fields and rebinds them with four delegates: a getter, a setter, a command-state
 * factory and a command-state updater. Edits therefore go into the metadata and into undo records.
 * Ending focus on either bound field stops the controller. Pause and Resume set both fields'
 * paused flag.
 */
using BotTangoSerial;
using TMPro;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

public class HardwareMenuDriverDetails_Advanced_CommsType : MonoBehaviour, IHardwareMenuDriverDetailsSection
{
    [SerializeField]
    private TextMeshProUGUI baudRateHeader;
    [SerializeField]
    private StudioIntInputField baudRateInputField;
    [SerializeField]
    private GameObject baudRateParent;
    [SerializeField]
    private StudioIntInputField messageLengthInputField;
    [SerializeField]
    private GameObject messageLengthParent;

    SerialControllerMetaData selectedMetaData;
    SerialController selectedController;
    public void Configure(SerialController selectedController)
    {
        this.selectedController = selectedController;
        selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];

        SetCommunicationType(selectedMetaData.communicationType);
    }

    public void Pause()
    {
        baudRateInputField.paused = true;
        messageLengthInputField.paused = true;
    }
  
    public void Resume()
    {
        baudRateInputField.paused = false;
        messageLengthInputField.paused = false;
    }

    public void SetCommunicationType(SerialCommunicationType communicationType)
    {
        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
                baudRateParent.SetActive(true);
                // The USB serial metadata is cast once and captured by the lambdas below, so the
                // field stays bound to the metadata object that was current at configure time.
                SerialCommunicationType_USBSerial_MetaData usbSerialMetadata = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
                // Each case clears a field before rebinding it or hiding it.
                baudRateInputField.Clear();
                baudRateInputField.Configure(() => { return usbSerialMetadata.BaudRate; },
                            (int x) => { usbSerialMetadata.BaudRate = x; },
                            () => { return new ControllerBaudRateChangedComandState(selectedController); },
                            (ICommandState x, int i) => { (x as ControllerBaudRateChangedComandState).newRate = i; });
                // Ending an edit stops the controller, so a new baud rate takes effect only after
                // the controller is restarted.
                baudRateInputField.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                };

                // The header shows each type's default: 115200 for Serial and 57600 for Dynamixel.
                baudRateHeader.text = "Baud Rate: (Default: 115200)";

                ShowMessageLength();
                break;
            // Networked sockets and relay have no baud rate, only the message-length field.
            case SerialCommunicationType.NetworkedSockets:
                baudRateParent.SetActive(false);
                baudRateInputField.Clear();

                ShowMessageLength();
                break;
            case SerialCommunicationType.Relay:
                baudRateParent.SetActive(false);
                baudRateInputField.Clear();

                ShowMessageLength();
                break;
            case SerialCommunicationType.Dynamixel:
                baudRateParent.SetActive(true);
                baudRateInputField.Clear();
                // Unlike the Serial case, each delegate casts communicationTypeMetaData when it is
                // called, so the field follows whatever metadata object is present at that moment.
                baudRateInputField.Configure(() => { return (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).baudRate; },
                            (int x) => { (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).baudRate = x; },
                            () => { return new ControllerBaudRateChangedComandState(selectedController); },
                            (ICommandState x, int i) => { (x as ControllerBaudRateChangedComandState).newRate = i; });
                baudRateInputField.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                };

                baudRateHeader.text = "Baud Rate: (Default: 57600)";

                // Dynamixel is the only type that hides the message-length row; the other three
                // show it.
                HideMessageLength();
                break;

            // Any other type leaves both rows and their bindings as they were.
            default:
                break;
        }

    }

    private void ShowMessageLength()
    {
        messageLengthParent.SetActive(true);
        messageLengthInputField.Clear();
        // The length lives in sharedSerialAPIMetadata, which every communication type's metadata
        // exposes, so one binding serves all three types that show it.
        messageLengthInputField.Configure(() => { return selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.maxMessageLength; },
            (int x) => { (selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.maxMessageLength) = x; },
            () => { return new ControllerMessageLengthChangedComandState(selectedController); },
            (ICommandState x, int i) => { (x as ControllerMessageLengthChangedComandState).newLength = i; });
        messageLengthInputField.OnFocusEnd += () =>
        {
            SerialCommsManager.Instance.StopController(selectedController);
        };
    }

    private void HideMessageLength()
    {
        // The field is cleared as well as hidden, so the Dynamixel case keeps no length binding.
        messageLengthParent.SetActive(false);
        messageLengthInputField.Clear();
    }
}
