/*
 * Shows and edits a driver's name and communication type. Configure binds the name input to the
 * metadata Name with undo support and broadcasts UIEvent_ControllerNameChanged when editing ends.
 * A type change first checks whether the driver's effectors could be left without a compatible
 * driver, and if so it reverts the dropdown and shows a modal. Otherwise it moves effectors to
 * other drivers only when the switch crosses between Dynamixel and non-Dynamixel types. It then
 * applies the new type and notifies the parent details menu.
 */
using System.Collections.Generic;
using JalveVio.Bottango;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

public class HardwareMenuDriverDetails_Name : MonoBehaviour, IHardwareMenuDriverDetailsSection
{
    [SerializeField] private HardwareMenuDriverDetails parentHWDetails;
    [SerializeField] private StudioStringInputField nameInputField;
    [SerializeField] private TMPro.TMP_Dropdown communicationTypeDropdown;

    private BotTangoSerial.SerialController selectedController;
    private SerialControllerMetaData selectedMetaData;

    public void Pause()
    {
        nameInputField.paused = true;
    }

    public void Resume()
    {
        nameInputField.paused = false;
    }

    public void Configure(BotTangoSerial.SerialController selectedController)
    {
        this.selectedController = selectedController;
        this.selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];
        // Clear resets the field before four delegates are bound. They read Name, write Name,
        // create the rename command state, and store the new name in that command state.
        nameInputField.Clear();
        nameInputField.Configure
        (
                () =>
                {
                    return selectedMetaData.Name;
                },
                (x) =>
                {
                    selectedMetaData.Name = x;
                },
                () =>
                {
                    return new SerialControllerNameChangedCommandState(selectedController);
                },
                (x, s) =>
                {
                    (x as SerialControllerNameChangedCommandState).newName = s;
                }
        );
        nameInputField.OnFocusEnd += () =>
        {
            // The name change is broadcast once when editing ends, not on each write.
            EventsManager.Instance.SendEvent(new UIEvent_ControllerNameChanged(selectedController, selectedMetaData.Name));
        };

        SetCommunicationType(selectedMetaData.communicationType);
    }

    public void SetCommunicationType(SerialCommunicationType communicationType)
    {
        // The enum value is used directly as the dropdown index, so the option order must match
        // SerialCommunicationType.
        communicationTypeDropdown.SetValueWithoutNotify((int)communicationType);
    }

    public void HandleCommuncationTypeDropdownChanged(int dropdownValue)
    {
        var effectorsToReassign = selectedMetaData.Effectors;
        bool cannotSwitchAlone = false;

        //quick check to see if we have multiple drivers
        if (SerialCommsManager.Instance.GetAllControllers().Count > 1)
        {
            //if so, we need to check if the effectors are all assigned to a different compatible driver
            foreach (var effector in effectorsToReassign)
            {
                // With more than one controller, a null lookup for any effector blocks the change,
                // whatever the target type is.
                var newController = SerialCommsManager.Instance.GetDefaultControllerForHardwareEffector(effector, false, selectedController);
                if (newController == null)
                {
                    cannotSwitchAlone = true;
                    break;
                }
            }

        }
        else
        if (effectorsToReassign.Count > 0)
        {
            //special case, if we have only one driver and this isn't a request to switch simanilar compatibility, then we need to force a switch rather than not.
            if ((selectedMetaData.communicationType == SerialCommunicationType.Dynamixel && dropdownValue != (int)SerialCommunicationType.Dynamixel) ||
                (selectedMetaData.communicationType != SerialCommunicationType.Dynamixel && dropdownValue == (int)SerialCommunicationType.Dynamixel))
            {
                // With a single driver and attached effectors, a move into or out of Dynamixel is
                // blocked. Switches among Serial, NetworkedSockets and Relay are allowed. A driver
                // with no effectors can always switch.
                cannotSwitchAlone = true;
            }
        }

        if (cannotSwitchAlone)
        {
            // The dropdown goes back to the current type without firing its change callback.
            communicationTypeDropdown.SetValueWithoutNotify((int)selectedMetaData.communicationType);
            GenericModalData data = new GenericModalData("Cannot change driver type", "You cannot change this driver type, as it is the only driver that has a compatible communication type of it's associated motors and effectors. Delete those effectors or assign them to a new compatible driver to change this driver's type.");
            EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(data));
            return;
        }

        //smart switch set up to only handle effectors we need to handle (swapping compatible communction types like USB <-> Network are okay to stay assocaited with the same driver)
        var oldEffectors = selectedMetaData.Effectors;
        List<IHardwareEffector> newEffectors = new List<IHardwareEffector>();

        // newEffectors stays empty for switches that stay on one side of the Dynamixel boundary,
        // so those effectors remain with this driver. Crossing the boundary in either direction
        // moves all of them.
        if (selectedMetaData.communicationType == SerialCommunicationType.Dynamixel && dropdownValue != (int)SerialCommunicationType.Dynamixel)
        {
            newEffectors.AddRange(oldEffectors);
        }
        else if(selectedMetaData.communicationType != SerialCommunicationType.Dynamixel && dropdownValue == (int)SerialCommunicationType.Dynamixel)
        {
            newEffectors.AddRange(oldEffectors);
        }

        //re-assign effectors
        foreach (var effector in newEffectors)
        {
            // Each effector leaves this driver, then registers with the default controller found
            // by the same lookup as the check above. The loop runs over newEffectors, a separate
            // list.
            effector.DeregisterWithSerialController();
            effector.RegisterWithSerialController(SerialCommsManager.Instance.GetDefaultControllerForHardwareEffector(effector, false, selectedController));
        }

        // The driver is taken offline before its type changes, and the moved effectors are passed
        // to SetCommunicationType. Only then is the parent notified and the controller stopped.
        SerialCommsManager.Instance.SetControllerLive(selectedController, false);
        selectedMetaData.SetCommunicationType((SerialCommunicationType)dropdownValue, true, newEffectors);

        parentHWDetails.HandleCommsTypeChanged();
        SerialCommsManager.Instance.StopController(selectedController);
    }
}
