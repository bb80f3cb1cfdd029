/*
 * Shows and edits the master live switch and the live-on-launch project default. Configure copies
 * current values into the toggles whenever the menu is enabled, and HandleEvent mirrors later
 * changes. Toggling master live goes straight to the comms manager. The live-on-launch change is
 * recorded as an undoable command whose apply and revert update the toggle.
 */
using UnityEngine;
using BotTangoSerial;
using JalveVio.Core.UI;
using TMPro;
using JalveVio.Bottango.UI;

public class HardwareMenuMaster : MonoBehaviour, JalveVio.Core.Events.IEventResponder
{
    [SerializeField] private StatusIndicator masterStatusIndicator;
    [SerializeField] private JalveVioToggle masterToggle;
    [SerializeField] private JalveVioToggle masterLiveOnLaunchToggle;

    private void Awake()
    {
        JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, true);
    }

    private void OnDestroy()
    {
        if (JalveVio.Core.Events.EventsManager.Instance != null)
        {
            JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    private void OnEnable()
    {
        Configure();
    }

    public void Configure()
    {
        // Reads current state directly because events sent while the menu was disabled may have
        // been missed.
        masterToggle.SetState(SerialCommsManager.Instance.live, false);
        if(masterLiveOnLaunchToggle != null)
        {
            masterLiveOnLaunchToggle.SetState(ProjectDefaults.Instance.defaults.liveOnLaunch, false);
        }

        // Non-animated, so the indicator shows the state at once when the menu opens.
        masterStatusIndicator.UpdateStatusNonAnimated(SerialCommsManager.Instance.live ? StatusIndicatiorColor.Green : StatusIndicatiorColor.Red);
    }

    public void HandleMasterToggleChanged(bool value)
    {
        // The toggle and indicator are not updated here; they follow the
        // UIEvent_MasterLiveStateChanged handler below.
        SerialCommsManager.Instance.SetLive(value);
    }
    /// <summary>
    /// The default is written before the undo entry is registered. The command state is made first,
    /// so it takes the old value from the defaults itself.
    /// </summary>
    public void HandleMasterLiveOnLaunch(bool value)
    {
        MasterLiveOnLaunchChangedCommandState commandState = new MasterLiveOnLaunchChangedCommandState();

        ProjectDefaults.Instance.defaults.liveOnLaunch = value;
        commandState.newValue = value;
        // Registered after the value is written and newValue is filled, so the command holds both
        // values.
        StudioUndo.Instance.RegisterCommandState(commandState);

    }

    public void HandleEvent(JalveVio.Core.Events.BaseEvent baseEvent)
    {
        if(baseEvent is UIEvent_MasterLiveStateChanged liveChangedEvent)
        {
            // Keeps the toggle and indicator in step with the live state, whatever changed it.
            masterToggle.SetState(liveChangedEvent.isLive, true);
            masterStatusIndicator.UpdateStatus(liveChangedEvent.isLive ? StatusIndicatiorColor.Green : StatusIndicatiorColor.Red, true);
        }
        else if (baseEvent is UIEvent_UndoStackChanged undoStackEvent)
        {
            // On Apply the toggle shows newValue, and on Revert it shows oldValue. Other stack
            // change types and other command states are ignored.
            if(undoStackEvent.commandState is MasterLiveOnLaunchChangedCommandState commandState && masterLiveOnLaunchToggle != null)
            {
                if(undoStackEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Apply)
                {
                    masterLiveOnLaunchToggle.SetState(commandState.newValue, true);
                }
                else if (undoStackEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Revert)
                {
                    masterLiveOnLaunchToggle.SetState(commandState.oldValue, true);
                }                
            }
        }
    }
}
