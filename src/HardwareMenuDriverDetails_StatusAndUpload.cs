/*
 * Shows the selected driver's connection status as text and controls the firmware upload button,
 * progress animation and related UI. Configure stores the controller and its metadata, and every
 * later method reads them. UpdateForDriverStatus turns the current status into a message and
 * button state, and it runs again for each status-change event about this controller. An upload
 * starts from a firmware-type event. The loader's state and progress callbacks then write the
 * status back to the metadata and broadcast it, which refreshes the display. For BoltProject
 * projects, a dropdown switches the driver between exact-path and query port search.
 */
using UnityEngine;
using BotTangoSerial;
using UnityEngine.UI;
using TMPro;
using JalveVio.Core.UI;
using JalveVio.Core.Transitionable;
using JalveVio.Bottango.UI;

public class HardwareMenuDriverDetails_StatusAndUpload : MonoBehaviour, IHardwareMenuDriverDetailsSection, JalveVio.Core.Events.IEventResponder
{
    [SerializeField] private ControllerStatusIndicator statusIndicator;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private TextMeshProUGUI uploadButtonText;
    [SerializeField] private Animator uploadProgressAnimator;
    [SerializeField] private TextMeshProUGUI uploadProgressText;
    [SerializeField] private HardwareArduinoLoader arduinoLoader;
    [SerializeField] private JalveVioButton uploadButton;
    /// <summary>
    /// Turned non-interactive when an upload starts and for Dynamixel drivers; turned back on by
    /// the upload callbacks or when the status allows uploading.
    /// </summary>
    [SerializeField] private CanvasGroup disableOnUploadCanvasGroup;
    [SerializeField] private TMP_Dropdown boltConnectionDropdown;
    [SerializeField] private GameObject refreshBoltButton;
    [SerializeField] private GameObject selectPortBoltButton;

    /// <summary>
    /// Only Configure sets these, so Configure must run before any status update, event or button
    /// handler in this section.
    /// </summary>
    private SerialControllerMetaData selectedMetaData;
    private SerialController selectedController;
    

    public void OnEnable()
    {
        // Registered only while enabled, so status and upload events reaching a hidden section are
        // not handled.
        JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, true);
    }
    public void OnDisable()
    {
        // Unregistering is skipped when the manager instance is null.
        if (JalveVio.Core.Events.EventsManager.Instance != null)
        {
            JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, false);
        }
    }


    public void Configure(SerialController selectedController)
    {
        this.selectedController = selectedController;
        // The dictionary indexer throws if this controller has no metadata entry.
        selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];
        statusIndicator.Configure(selectedController);

        // The status refresh runs first so the Dynamixel check below has the last word on
        // interactability.
        UpdateForDriverStatus();
        // Dynamixel drivers get no upload, whatever their status.
        if (selectedMetaData.communicationType == SerialCommunicationType.Dynamixel)
        {
            uploadButton.desiredInteractableState = false;
            disableOnUploadCanvasGroup.interactable = false;
        }
        if (ProjectDefaults.Instance.BoltProject)
        {
            // Syncs the dropdown and port buttons to whether the driver currently searches by
            // exact path.
            ConfigureBoltUI();
        }
    }

    public void Pause()
    {
    }
    public void Resume()
    {
    }

    public void SetCommunicationType(SerialCommunicationType communicationType)
    {
        // Reads the stored metadata rather than the argument, so the result matches what the
        // metadata holds at call time.
        if(selectedMetaData.communicationType == SerialCommunicationType.Dynamixel)
        {
            uploadButton.desiredInteractableState = false;
            disableOnUploadCanvasGroup.interactable = false;
        }
    }

    /// <summary>
    /// Picks a message per status and sets three flags. These flags then decide whether the upload
    /// button is enabled and which integer goes to the animator's "State" parameter.
    /// </summary>
    public void UpdateForDriverStatus()
    {
        SerialControllerStatus status = selectedMetaData.Status;

        // Stays false unless the status allows starting an upload: NotAcceptingCommands,
        // HandleTimedOut, BadVersion, Connected or UploadFailed.
        bool showUploadButton = false;
        // Set for Uploading and UploadingSuccess, where the upload callbacks own the animator and
        // canvas group.
        bool uploadingText = false;
        // Set only for Connected.
        bool hasSuccessfullyOpened = false;

        // Default label, kept unless BadVersion or Connected replace it.
        string uploadButtonString = "Upload Bottango Driver";
        switch (status)
        {
            case SerialControllerStatus.NoPort:
                // In a BoltProject the kit message is shown regardless of communication type.
                if (ProjectDefaults.Instance.BoltProject)
                {
                    statusText.text = "      Unable to locate a Bottango Kit driver to connect to. Are you sure you've plugged it in via USB?";
                }
                else if (selectedMetaData.communicationType != SerialCommunicationType.Serial)
                {
                    statusText.text = "      Could not find a port with the path.";
                }
                else
                {
                    // This branch expects Serial drivers to carry
                    // SerialCommunicationType_USBSerial_MetaData; the property reads below depend
                    // on that cast succeeding.
                    SerialCommunicationType_USBSerial_MetaData USBSerial_MetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;

                    // The message names whichever search the driver uses: the exact path or the
                    // query text.
                    if (USBSerial_MetaData.UseExactPath)
                    {
                        statusText.text = "      Could not find a port with the path: " + USBSerial_MetaData.SearchExactPath + ".";
                    }
                    else
                    {
                        statusText.text = "      No available ports contain the query: " + USBSerial_MetaData.SearchQuery + ".";
                    }
                }                
                break;
            case SerialControllerStatus.MasterNotLive:
                statusText.text = "      Master is not live. All drivers are disabled until master is turned back on.";
                break;
            case SerialControllerStatus.ControllerNotLive:
                statusText.text = "      Not Live. Toggle the \"Driver Live\" option to enable this driver.";
                break;
            case SerialControllerStatus.BadExactPort:
                statusText.text = "      Select a port to connect to.";
                break;
            case SerialControllerStatus.CollidedController:
                statusText.text = "      This driver attempted to connect to a port already in use by another driver.";
                break;
            case SerialControllerStatus.CollidedQuery:
                statusText.text = "      This driver's search query would result in multiple drivers attempting to connect to the same port. Please make your port name query more specific.";
                break;
            case SerialControllerStatus.EmptyQuery:
                statusText.text = "      Input a query to serach for a matching port.";
                break;
            case SerialControllerStatus.MultipleQueryHits:
                if (selectedMetaData.communicationType != SerialCommunicationType.Serial)
                {
                    statusText.text = "      There are multiple possible ports for the query. Please create a more specific query.";
                }
                else
                {
                    SerialCommunicationType_USBSerial_MetaData USBSerial_MetaData = selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;

                    // Shows the exact path if UseExactPath is set, otherwise the query.
                    statusText.text = "      There are multiple possible ports for the query: " + (USBSerial_MetaData.UseExactPath ? USBSerial_MetaData.SearchExactPath : USBSerial_MetaData.SearchQuery) + ". Please create a more specific query.";
                }
                break;
            case SerialControllerStatus.WaitingForHandshake:
                // Waiting and failure messages use LastOpenedPort; only the Connected message uses
                // LastSuccessfulPort.
                statusText.text = "      Port" + selectedMetaData.LastOpenedPort + " was opened, waiting to recieve handshake back from driver...";
                break;
            case SerialControllerStatus.WaitingForNetworkConnection:
                statusText.text = "      Port" + selectedMetaData.LastOpenedPort + " was opened, waiting to recieve a network connection request.";
                break;
            case SerialControllerStatus.NotAcceptingCommands:
                statusText.text = "      This driver is set to playback baked animations in code, and will ignore ALL incoming commands from Bottango. You can still watch the log, but you cannot send any commands to the driver such as register an effector, play an animation, or stop.";
                // Uploading stays available here, since replacing the firmware is a way out of
                // this state.
                showUploadButton = true;
                break;
            case SerialControllerStatus.Resetting:
                statusText.text = "      The device reset. Attempting to re-open communication.";
                break;
            case SerialControllerStatus.HandshakeTimedOut:
                statusText.text = "      Port " + selectedMetaData.LastOpenedPort + " was opened, but could not connect. This is most likely due to Bottango driver code not running on the driver connected to this port. You can install it using the \"Upload Bottango Driver\" button above or manually using the instructions and code included in the downloaded Bottango folder.";
                showUploadButton = true;
                uploadButtonString = "Upload Bottango Driver";

                break;
            case SerialControllerStatus.BadVersion:
                statusText.text = "      Port " + selectedMetaData.LastOpenedPort + " was opened, and handshake attempted, but driver has the wrong version. Version required: 0.7.0a1. Version recieved: " + selectedMetaData.DriverVersion + ". You can update it using the \"Update Bottango Driver\" button above, or manually using the instructions and code included in the downloaded Bottango folder.";
                showUploadButton = true;
                uploadButtonString = "Update Bottango Driver";
                break;
            case SerialControllerStatus.Connected:
                // hasSuccessfullyOpened makes the enabled-button branch below use animator State 0
                // instead of 3.
                statusText.text = "      Success! Port " + selectedMetaData.LastSuccessfulPort + " was opened, and handshake established with driver version " + selectedMetaData.DriverVersion + ".";
                hasSuccessfullyOpened = true;
                showUploadButton = true;
                uploadButtonString = "Reupload Bottango Driver";
                break;
            case SerialControllerStatus.CantOpenPort:
                statusText.text = "      Unable to open port " + selectedMetaData.LastOpenedPort + ": " + selectedMetaData.errorString + ".";
                break;
            case SerialControllerStatus.PortIsBusy:
                statusText.text = "      Unable to open port " + selectedMetaData.LastOpenedPort + ": the port is busy. Make sure you don't have any other instances of Bottango open, or other serial applications like a serial monitor. You can also try unplugging and replugging in your device.";
                break;
            case SerialControllerStatus.CommandUndelivered:
                statusText.text = "      Set not live due to unable to deliver command, with error: " + selectedMetaData.errorString + ".";
                break;
            case SerialControllerStatus.PortStillClosing:
                statusText.text = "      waiting on port to close: " + selectedMetaData.LastOpenedPort;
                break;
            case SerialControllerStatus.MiscError:
                statusText.text = "      Set not live due to error: " + selectedMetaData.errorString + ".";
                break;
            case SerialControllerStatus.Uploading:
                statusText.text = "      Uploading driver to device. This may take some time, do not disconnect, quit Bottango, or navigate away from this menu until it is complete.";
                // Neither upload flag is set, so the middle branch below runs and only the button
                // is disabled.
                uploadingText = true;
                break;
            case SerialControllerStatus.UploadingSuccess:
                statusText.text = "      Successfully uploaded driver. Reconnecting...";
                uploadingText = true;
                break;
            case SerialControllerStatus.UploadFailed:
                statusText.text = "      Failed to upload the driver (check the log tab for more details). Are you sure you selected the right hardware type (Uno, mega, etc.)? Please unplug and replug in the driver before trying agian. You may also use the instructions and driver code included in the downloaded Bottango folder to manually compile and upload the hardware driver.";
                showUploadButton = true;
                break;
        }

        // The label is written even when the button ends up disabled, so it is already correct
        // when the button re-enables.
        uploadButtonText.text = uploadButtonString;

        if(showUploadButton)
        {
            // Enabled path: button and canvas group become interactable, and the animator gets
            // State 0 when connected, otherwise 3.
            uploadButton.desiredInteractableState = true;
            if (hasSuccessfullyOpened)
            {
                uploadProgressAnimator.SetInteger("State", 0);
            }
            else
            {
                uploadProgressAnimator.SetInteger("State", 3);
            }
            disableOnUploadCanvasGroup.interactable = true;

            // Applied after enabling so Dynamixel drivers stay locked even in statuses that allow
            // uploading.
            if (selectedMetaData.communicationType == SerialCommunicationType.Dynamixel)
            {
                uploadButton.desiredInteractableState = false;
                disableOnUploadCanvasGroup.interactable = false;
            }
        }
        else if(uploadingText)
        {
            // Leaves the animator and canvas group as the upload callbacks left them, so progress
            // display is not reset mid-upload.
            uploadButton.desiredInteractableState = false;
        }
        else
        {
            // Any other status: the button is disabled, and the animator gets State 5 unless
            // connected.
            uploadButton.desiredInteractableState = false;
            if (hasSuccessfullyOpened)
            {
                uploadProgressAnimator.SetInteger("State", 0);
            }
            else
            {
                uploadProgressAnimator.SetInteger("State", 5);
            }            
        }
    }

    #region UploadProcess
    /// <summary>
    /// Passed to arduinoLoader.Upload as its state callback. It maps uploader states to animator
    /// State values and, at key states, writes a new status to the metadata and broadcasts it. When
    /// this section is registered and the event names selectedController, it returns through
    /// HandleEvent and reruns UpdateForDriverStatus.
    /// </summary>
    private void HandleUploadStateChanged(ArduinoUploader.State state)
    {
        switch (state)
        {
            case ArduinoUploader.State.NotRunning:
            // NotRunning and any unlisted state leave the UI unchanged.
            default:
                break;
            case ArduinoUploader.State.Uploading:
                uploadProgressAnimator.SetInteger("State", 1);
                // On entering Uploading, the controller is set live and the status becomes
                // UploadingSuccess, so the next refresh takes the uploading branch.
                SerialCommsManager.Instance.SetControllerLive(selectedController, true);
                selectedMetaData.Status = SerialControllerStatus.UploadingSuccess;
                // The broadcast also reaches other responders, such as status indicators, about
                // this controller.
                JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(selectedController, selectedMetaData.Status));
                disableOnUploadCanvasGroup.interactable = true;
                break;
            case ArduinoUploader.State.Compiling:
            case ArduinoUploader.State.DownloadingArduinoCore:
                uploadProgressAnimator.SetInteger("State", 1);
                break;
            case ArduinoUploader.State.CompilingArduinoCore:
                uploadProgressAnimator.SetInteger("State", 2);
                break;
            case ArduinoUploader.State.Failing:
                // Failing sets State 4 and status UploadFailed. UploadFailed sets
                // showUploadButton, so the refresh re-enables the button for another try.
                uploadProgressAnimator.SetInteger("State", 4);
                selectedMetaData.Status = SerialControllerStatus.UploadFailed;
                JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(selectedController, selectedMetaData.Status));
                disableOnUploadCanvasGroup.interactable = true;
                break;
        }

    }

    /// <summary>
    /// Progress callback for the loader. The float drives the animator directly, and the text shows
    /// it as a whole percentage.
    /// </summary>
    private void HandleUploadProgressChanged(double progress)
    {
        uploadProgressAnimator.SetFloat("Progress", (float)progress);
        // The percentage label is optional; a null field skips it.
        if (uploadProgressText != null)
        {
            // Floors rather than rounds: 0.456 becomes 45.6, which shows as "45%", and 0.999 shows
            // "99%".
            uploadProgressText.text = Mathf.FloorToInt((float)(progress * 100)).ToString() + "%";
        }
    }
    #endregion

    public void HandleEvent(JalveVio.Core.Events.BaseEvent baseEvent)
    {
        // Status changes for other drivers are ignored, so only the selected driver's status
        // redraws this section.
        if(baseEvent is UIEvent_ControllerStatusChanged statusChangedEvent && statusChangedEvent.serialController == selectedController)
        {
            UpdateForDriverStatus();
        }
        else if(baseEvent is UIEvent_SelectedDriverFirmwareUploadType uploadTypeEvent)
        {
            // Any firmware-type event received while enabled starts an upload for
            // selectedController. The button and canvas group are disabled so no second upload can
            // start until a callback re-enables them.
            uploadButton.desiredInteractableState = false;
            // Uploads to the port last opened for this driver, with the model and includePCA
            // choice carried by the event.
            arduinoLoader.Upload(selectedController, selectedMetaData.LastOpenedPort, uploadTypeEvent.model, uploadTypeEvent.includePCA,
                HandleUploadStateChanged, HandleUploadProgressChanged);
            disableOnUploadCanvasGroup.interactable = false;
        }
    }

    public void HandleUpload()
    {
        // A Connected driver needs confirmation first. Otherwise the type selection starts at
        // once. In both paths the upload itself begins only in HandleEvent.
        if(selectedMetaData.Status == SerialControllerStatus.Connected)
        {
            GenericModalData modalData = new GenericModalData("Reupload Arduino Driver?", "Your hardware appears to be connected and in a working state. Are you sure you want to reupload the stock Bottango driver?",
                () =>
                {
                    // Runs only if the modal's confirm action is invoked; declining leaves
                    // everything unchanged.
                    JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_BeginSelectArduinoUploadType());
                });
            JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(modalData));
        }
        else
        {
            JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_BeginSelectArduinoUploadType());
        }
        
    }

    public void RefreshBoltConnection()
    {
        // Delegates to the comms manager; this section keeps no Bolt connection state of its own.
        SerialCommsManager.Instance.RefreshBoltConnection();
    }

    private void ConfigureBoltUI()
    {
        // With no dropdown assigned, the Bolt controls are left alone.
        if (boltConnectionDropdown != null)
        {
            if ((selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).UseExactPath)
            {
                // Index 1 means exact-path mode and index 0 means query mode.
                // SetValueWithoutNotify avoids raising onValueChanged while syncing from data.
                boltConnectionDropdown.SetValueWithoutNotify(1);
                refreshBoltButton.SetActive(false);
                selectPortBoltButton.SetActive(true);
            }
            else
            {
                boltConnectionDropdown.SetValueWithoutNotify(0);
                refreshBoltButton.SetActive(true);
                selectPortBoltButton.SetActive(false);
            }
        }                
    }

    public void HandleBoltConnectionTypeDropdown(int dropdownValue)
    {
        // Any value other than 0, not only 1, selects exact-path mode.
        if (dropdownValue == 0)
        {
            (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).UseExactPath = false;
        }
        else
        {
            (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).UseExactPath = true;
        }
        // The UI is resynced before the refresh so the buttons match the new mode.
        ConfigureBoltUI();
        RefreshBoltConnection();
    }

    public void HandleSelectPortBolt()
    {
        // Only opens the port modal; the chosen port is applied elsewhere.
        JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_ShowBoltConnectionPortModal());
    }
}
