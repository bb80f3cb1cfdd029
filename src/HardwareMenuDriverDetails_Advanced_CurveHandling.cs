/*
 * Builds the advanced curve-handling section of a driver's hardware details menu for one serial
 * controller. Configure looks up that controller's metadata in SerialCommsManager and passes its
 * type to SetCommunicationType. Serial, NetworkedSockets and Relay drivers get a shared set of
 * rows, while Dynamixel drivers get a single Hz row, and each control is filled from metadata
 * without firing its change callback. Each Handle method takes a new control value, writes it into
 * sharedSerialAPIMetadata and pushes a command state onto StudioUndo. Some of them also stop the
 * controller or open a warning modal. HandleEvent watches undo and redo so the signal range and
 * precision dropdowns match the restored metadata.
 */
using JalveVio.Bottango;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using UnityEngine;

public class HardwareMenuDriverDetails_Advanced_CurveHandling : MonoBehaviour, IHardwareMenuDriverDetailsSection, IEventResponder
{
    /// <summary>
    /// Each setting has a parent GameObject and a control that holds its value. The parent is the
    /// row that SetActive shows or hides, and the control is filled from metadata.
    /// </summary>
    [SerializeField] private GameObject curveStrategyParent;
    [SerializeField] private TMPro.TMP_Dropdown curveStrategyDropdown;

    [SerializeField] private GameObject maxMotorRangeParent;
    [SerializeField] private TMPro.TMP_Dropdown maxMotorRangeDropdown;

    [SerializeField] private GameObject signalPrecisionParent;
    [SerializeField] private TMPro.TMP_Dropdown signalPrecisionDropdown;

    [SerializeField] private GameObject intMaxParent;
    [SerializeField] private StudioIntInputField intMaxInputField;

    [SerializeField] private GameObject jitHzParent;
    [SerializeField] private StudioIntInputField inputJitHz;

    [SerializeField] private GameObject curveBufferParent;
    [SerializeField] private StudioIntInputField inputCurveBuffer;
    
    [SerializeField] private GameObject curveLeadParent;
    [SerializeField] private StudioIntInputField inputLeadBuffer;

    [SerializeField] private GameObject allowInstantParent;
    [SerializeField] private JalveVioToggle allowInstantToggle;

    [SerializeField] private GameObject offsetByTimeParent;
    [SerializeField] private JalveVioToggle offsetBySyncTimeToggle;

    [SerializeField] private GameObject includeJITTimestampParent;
    [SerializeField] private JalveVioToggle includeJITTimestampToggle;

    [SerializeField] private GameObject allowSerialSyncParent;
    [SerializeField] private JalveVioToggle allowSerialSyncToggle;

    [SerializeField] private GameObject dynamixelInstantHzParent;
    [SerializeField] private StudioIntInputField dynamixelInstantHzInput;

    /// <summary>
    /// Configure sets these, and every handler and input delegate below reads them, so Configure
    /// must run first. The lambdas read these fields when they run, not when they are created, so
    /// they always act on the controller that was configured last.
    /// </summary>
    private SerialControllerMetaData selectedMetaData;
    private BotTangoSerial.SerialController selectedController;

    public void Awake()
    {
        EventsManager.Instance.RegisterResponder(this);
    }

    public void OnDestroy()
    {
        // The null check lets teardown go ahead when the events manager instance is already gone.
        // The false argument removes this responder instead of adding it.
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void Configure(BotTangoSerial.SerialController selectedController)
    {
        this.selectedController = selectedController;
        this.selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];
        // The metadata must be stored before this call, because SetCommunicationType reads it for
        // every control.
        SetCommunicationType(selectedMetaData.communicationType);
    }

    public void Pause()
    {
        // Resume clears exactly the four paused flags that Pause sets here.
        intMaxInputField.paused = true;
        inputJitHz.paused = true;
        inputCurveBuffer.paused = true;
        inputLeadBuffer.paused = true;
    }

    public void Resume()
    {
        intMaxInputField.paused = false;
        inputJitHz.paused = false;
        inputCurveBuffer.paused = false;
        inputLeadBuffer.paused = false;
    }

    public void SetCommunicationType(SerialCommunicationType communicationType)
    {
        switch(communicationType)
        {
            // These three types share one layout that is driven entirely by
            // sharedSerialAPIMetadata.
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:

                curveStrategyParent.SetActive(true);
                // The enum is cast straight to a dropdown index, so the dropdown options must
                // follow DriverCurveStrategy's order. SetValueWithoutNotify fills the control
                // without invoking the dropdown's change callback, so opening the menu pushes no
                // undo entry.
                curveStrategyDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy);

                maxMotorRangeParent.SetActive(true);
                maxMotorRangeDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.signalRange);

                signalPrecisionParent.SetActive(true);
                signalPrecisionDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision);

                // Clear resets the field before Configure binds four delegates. They read the
                // current value, write a new one, create the undo command state, and store the new
                // value in that command state.
                intMaxInputField.Clear();
                intMaxInputField.Configure
                (
                    () =>
                    {
                        return selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.compressedIntMax;
                    },
                    (x) =>
                    {
                        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.compressedIntMax = x;
                    },
                    () =>
                    {
                        return new ControllerInMaxChangedCommandState(selectedController);
                    },
                    (x, i) =>
                    {
                        (x as ControllerInMaxChangedCommandState).newMax = i;
                    }
                );
                // When editing ends, the controller is stopped first. Any compressedIntMax other
                // than 8192 then opens the warning: 4096 warns, 8192 does not.
                intMaxInputField.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                    if (selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.compressedIntMax != 8192)
                    {
                        ShowBreakingWarning();
                    }
                };
                // The int max row shows only for Default signal precision.
                // HandleDriverSignalPrecisionChanged recomputes the same condition when precision
                // changes.
                intMaxParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision == DriverSignalPrecision.Default);

                inputJitHz.Clear();
                inputJitHz.Configure
                (
                    () =>
                    {
                        return selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.targetInstantHz;
                    },
                    (x) =>
                    {
                        // Values of zero or below are raised to 1, so entering 0 or -20 stores 1.
                        if (x <= 0)
                        { x = 1; }
                        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.targetInstantHz = x;
                    },
                    () =>
                    {
                        return new ControllerJITHzChangedCommandState(selectedController);
                    },
                    (x, i) =>
                    {
                        (x as ControllerJITHzChangedCommandState).newHz = i;
                    }
                );
                // A JIT Hz edit only stops the controller. Unlike the int max, buffer and lead
                // fields, no value here triggers the warning.
                inputJitHz.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                };
                // The JIT Hz and JIT timestamp rows show only for JITInstant. The curve buffer and
                // lead time rows show only for Precached. HandleCurveStrategyChanged applies the
                // same rules when the strategy changes.
                jitHzParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.JITInstant);
                includeJITTimestampParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.JITInstant);

                inputCurveBuffer.Clear();
                inputCurveBuffer.Configure
                (
                    () =>
                    {
                        return selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.CurvesBufferSize;
                    },
                    (x) =>
                    {
                        // This is the same clamp as JIT Hz: a buffer size below 1 is stored as 1.
                        if (x <= 0)
                        { x = 1; }
                        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.CurvesBufferSize = x;
                    },
                    () =>
                    {
                        return new ControllerCurveBufferSizeChangedCommandState(selectedController);
                    },
                    (x, i) =>
                    {
                        (x as ControllerCurveBufferSizeChangedCommandState).newBufferSize = i;
                    }
                );
                inputCurveBuffer.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                    // Any buffer size other than 3 opens the warning once the controller has been
                    // stopped.
                    if (selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.CurvesBufferSize != 3)
                    {
                        ShowBreakingWarning();
                    }
                };
                curveBufferParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.Precached);

                inputLeadBuffer.Clear();
                inputLeadBuffer.Configure
                (
                    () =>
                    {
                        return selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.MaxCurveLeadTimeMS;
                    },
                    (x) =>
                    {
                        // Lead time may be zero, and only negative values are raised, so -50
                        // stores 0.
                        if (x < 0)
                        { x = 0; }
                        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.MaxCurveLeadTimeMS = x;
                    },
                    () =>
                    {
                        return new ControllerCurveLeadTimeChangedCommandState(selectedController);
                    },
                    (x, i) =>
                    {
                        (x as ControllerCurveLeadTimeChangedCommandState).newLeadTime = i;
                    }
                );
                inputLeadBuffer.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                    // Any lead time other than 1000 opens the warning.
                    if (selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.MaxCurveLeadTimeMS != 1000)
                    {
                        ShowBreakingWarning();
                    }
                };
                curveLeadParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.Precached);

                // The allow-instant, offset and serial-sync toggles are shown for every
                // shared-layout type and set from metadata through SetState.
                allowInstantParent.SetActive(true);
                allowInstantToggle.SetState(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.allowInstant);

                offsetByTimeParent.SetActive(true);
                offsetBySyncTimeToggle.SetState(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.offsetBySyncTime);

                includeJITTimestampParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.JITInstant);
                includeJITTimestampToggle.SetState(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.includeJITTimeStamps);

                allowSerialSyncParent.SetActive(true);
                allowSerialSyncToggle.SetState(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.allowSyncCurves);

                // The Dynamixel Hz field is cleared and hidden. Its delegates read Dynamixel-only
                // metadata, and the as cast gives null when the metadata is not that type.
                dynamixelInstantHzInput.Clear();
                dynamixelInstantHzParent.SetActive(false);
                break;
            
            // Dynamixel drivers hide every shared-layout row and clear its integer fields. Only
            // the Hz field is shown, bound to the Dynamixel-specific metadata.
            case SerialCommunicationType.Dynamixel:

                intMaxInputField.Clear();
                intMaxParent.SetActive(false);

                inputJitHz.Clear();
                jitHzParent.SetActive(false);

                includeJITTimestampParent.SetActive(false);

                inputCurveBuffer.Clear();
                curveBufferParent.SetActive(false);

                inputLeadBuffer.Clear();
                curveLeadParent.SetActive(false);

                allowInstantParent.SetActive(false);

                offsetByTimeParent.SetActive(false);
                maxMotorRangeParent.SetActive(false);
                signalPrecisionParent.SetActive(false);
                curveStrategyParent.SetActive(false);
                allowSerialSyncParent.SetActive(false);

                dynamixelInstantHzParent.SetActive(true);
                dynamixelInstantHzInput.Clear();
                dynamixelInstantHzInput.Configure
                (
                    () =>
                    {
                        return (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).JITHz;
                    },
                    (x) =>
                    {
                        // A value below 1 is raised to 1, so 0 stores 1.
                        if (x < 1)
                        { x = 1; }
                        (selectedMetaData.communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).JITHz = x;
                    },
                    () =>
                    {
                        return new ControllerDynamixelHzChangedCommandState(selectedController);
                    },
                    (x, i) =>
                    {
                        (x as ControllerDynamixelHzChangedCommandState).newHz = i;
                    }
                );
                dynamixelInstantHzInput.OnFocusEnd += () =>
                {
                    SerialCommsManager.Instance.StopController(selectedController);
                };
                break;
        }
    }

    /// <summary>
    /// Turning allowInstant off warns, and turning it on does not. The command state is built from
    /// the old value before the field is overwritten, so undo can restore it. This handler does not
    /// stop the controller.
    /// </summary>
    public void HandleAllowInstant(bool on)
    {
        if (!on)
        {
            ShowBreakingWarning();
        }

        ControllerAllowInstantChangedCommandState commandState = new ControllerAllowInstantChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.allowInstant, on);
        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.allowInstant = on;
        StudioUndo.Instance.RegisterCommandState(commandState);
    }

    /// <summary>
    /// The warning comes on enabling, the reverse of HandleAllowInstant. The controller is stopped
    /// after the undo entry is pushed.
    /// </summary>
    public void HandleAllowSerialSync(bool on)
    {
        if (on)
        {
            ShowBreakingWarning();
        }

        ControllerAllowSerialSyncChangedCommandState commandState = new ControllerAllowSerialSyncChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.allowSyncCurves, on);
        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.allowSyncCurves = on;
        StudioUndo.Instance.RegisterCommandState(commandState);
        SerialCommsManager.Instance.StopController(selectedController);
    }

    /// <summary>
    /// This warns when switched off, and the controller keeps running.
    /// </summary>
    public void HandleOffsetTimeToggle(bool on)
    {
        if (!on)
        {
            ShowBreakingWarning();
        }

        ControllerOffsetCurveTimeChangedCommandState commandState = new ControllerOffsetCurveTimeChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.offsetBySyncTime, on);
        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.offsetBySyncTime = on;
        StudioUndo.Instance.RegisterCommandState(commandState);
    }

    /// <summary>
    /// This warns when switched on, and the controller keeps running.
    /// </summary>
    public void HandleJITTimeStamps(bool on)
    {
        if (on)
        {
            ShowBreakingWarning();
        }

        ControllerJITTimeStampsChangedCommandState commandState = new ControllerJITTimeStampsChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.includeJITTimeStamps, on);
        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.includeJITTimeStamps = on;
        StudioUndo.Instance.RegisterCommandState(commandState);
    }

    /// <summary>
    /// The dropdown index is cast to MaxMotorSignalRange. Index 0 skips the warning and reclamps
    /// every Motor among the effectors. Any other index warns and leaves motor signals as they are.
    /// </summary>
    public void HandleDriverSignalRangeChanged(int value)
    {
        ControllerMaxSignalRangeChangedCommandState commandState = new ControllerMaxSignalRangeChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.signalRange, (MaxMotorSignalRange)value);

        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.signalRange = (MaxMotorSignalRange)value;

        if (value != 0)
        {
            ShowBreakingWarning();
        }
        else
        {
            // Non-Motor effectors are skipped. For each motor, min, max and home are read before
            // and after ReclampSignalRange, and only values that changed are recorded, so undo
            // restores exactly those. For example, if reclamping moves only max, just oldMaxVals
            // and newMaxVals get an entry for that motor.
            foreach (var effector in selectedMetaData.Effectors)
            {
                if (effector is Motor)
                {
                    var oldMin = (effector as Motor).GetMinSignal();
                    var oldMax = (effector as Motor).GetMaxSignal();
                    var oldHome = (effector as Motor).GetHomeSignal();

                    (effector as Motor).ReclampSignalRange();

                    var newMin = (effector as Motor).GetMinSignal();
                    var newMax = (effector as Motor).GetMaxSignal();
                    var newHome = (effector as Motor).GetHomeSignal();

                    if (oldMin != newMin)
                    {
                        commandState.oldMinVals.Add(effector as Motor, oldMin);
                        commandState.newMinVals.Add(effector as Motor, newMin);
                    }
                    if (oldMax != newMax)
                    {
                        commandState.oldMaxVals.Add(effector as Motor, oldMax);
                        commandState.newMaxVals.Add(effector as Motor, newMax);
                    }
                    if (oldHome != newHome)
                    {
                        commandState.oldHomeVals.Add(effector as Motor, oldHome);
                        commandState.newHomeVals.Add(effector as Motor, newHome);
                    }
                }
            }
        }
       
        // The undo entry is pushed only after the reclamp loop has filled its per-motor maps. The
        // controller is stopped after that.
        StudioUndo.Instance.RegisterCommandState(commandState);
        SerialCommsManager.Instance.StopController(selectedController);
    }

    /// <summary>
    /// This follows the range handler's pattern: capture the old value, write, and warn for any
    /// index but 0. It then pushes undo and stops the controller. Last, it updates the int max row,
    /// which shows only for Default precision.
    /// </summary>
    public void HandleDriverSignalPrecisionChanged(int value)
    {
        ControllerPrecisionChangedCommandState commandState = new ControllerPrecisionChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision, (DriverSignalPrecision)value);

        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision = (DriverSignalPrecision)value;

        if (value != 0)
        {
            ShowBreakingWarning();
        }

        StudioUndo.Instance.RegisterCommandState(commandState);
        SerialCommsManager.Instance.StopController(selectedController);

        intMaxParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision == DriverSignalPrecision.Default);
    }

    public void HandleCurveStrategyChanged(int value)
    {
        // Row visibility is updated first, then the controller is stopped, then undo is pushed.
        // The warning comes last, for any strategy index other than 0.
        ControllerCurveStrategyChangedCommandState commandState = new ControllerCurveStrategyChangedCommandState(selectedController, selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy, (DriverCurveStrategy)value);

        selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy = (DriverCurveStrategy)value;
        jitHzParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.JITInstant);
        includeJITTimestampParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.JITInstant);
        curveLeadParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.Precached);
        curveBufferParent.SetActive(selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy == DriverCurveStrategy.Precached);

        SerialCommsManager.Instance.StopController(selectedController);

        StudioUndo.Instance.RegisterCommandState(commandState);

        if (value != 0)
        {
            ShowBreakingWarning();
        }
    }

    /// <summary>
    /// Every handler and focus-end callback above uses this. It only sends a
    /// UIEvent_ShowGenericModal with one labelled button through EventsManager and changes no
    /// setting.
    /// </summary>
    private void ShowBreakingWarning()
    {
        GenericModalData data = new GenericModalData("WARNING!", "You've selected an option that may be incompatible with the stock Bottango provided driver. You should only select this option if you are using your own Bottango driver, or have made the required modifications to the provided driver.");
        data.buttonOneText = "I Understand";
        EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(data));
    }

    /// <summary>
    /// This only responds to undo and redo, not pushes, so the dropdown resyncs with the restored
    /// value. It is registered with EventsManager for its whole lifetime, as its sibling sections
    /// are.
    /// </summary>
    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_UndoStackChanged undoStackChanged)
        {
            // Only the range and precision dropdowns are resynced here. SetValueWithoutNotify
            // keeps the resync from invoking the dropdown's change callback, so restoring a value
            // does not push another undo entry.
            if (undoStackChanged.commandState is ControllerMaxSignalRangeChangedCommandState && undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Pushed)
            {
                maxMotorRangeDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.signalRange);
            }
            else
            if (undoStackChanged.commandState is ControllerPrecisionChangedCommandState && undoStackChanged.stackChangeType != UIEvent_UndoStackChanged.StackChangeType.Pushed)
            {
                signalPrecisionDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision);
            }
        }
    }
}
