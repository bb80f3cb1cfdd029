/*
 * Shows the details panel for the selected serial controller: a live toggle plus a set of section
 * components taken from sectionParents. Configure resolves the controller, falling back to the
 * default when null, loads its metadata and passes the controller to every section. When the
 * selection moves to a different controller, the sections are paused and a refresh animation
 * plays; its "refresh" animation event then runs Configure and resumes the sections, so the switch
 * lands partway through the animation. The panel also reselects a controller after undo or redo of
 * create and delete commands, and wraps deletion in modals that block or confirm it.
 */
using BotTangoSerial;
using System;
using System.Collections.Generic;
using JalveVio.Bottango.UI;
using JalveVio.Core.CoreAnimation;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using UnityEngine;

public class HardwareMenuDriverDetails : MonoBehaviour, IEventResponder, IAnimationEventResponder_Event
{
    /// <summary>
    /// Built once, on the first Configure, with one entry per sectionParents item in the same
    /// order.
    /// </summary>
    List<IHardwareMenuDriverDetailsSection> combinedSections;

    [SerializeField]
    private List<GameObject> sectionParents;
    [SerializeField]
    private JalveVioToggle liveToggle;
    [SerializeField]
    private Animation refreshAnimation;

    /// <summary>
    /// True while a reconfigure is pending: either a selection change awaiting the "refresh"
    /// animation event, or a period spent disabled.
    /// </summary>
    bool shouldRefresh = false;
    SerialController selectedController;
    SerialControllerMetaData selectedMetaData;
    public void Configure(SerialController selectedController)
    {
        // Only the parameter is replaced here, so a null argument (such as the field on the first
        // OnEnable) resolves to the default controller before the field is set.
        if(selectedController == null)
        {
            selectedController = SerialCommsManager.Instance.GetDefaultController();
        }

        this.selectedController = selectedController;
        selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];

        // The toggle shows live when the metadata is not Disabled.
        liveToggle.SetState(!selectedMetaData.Disabled, false);

        if (combinedSections == null)
        {
            combinedSections = new List<IHardwareMenuDriverDetailsSection>();
            
            foreach(GameObject parent in sectionParents)
            {
                combinedSections.Add(parent.GetComponent<IHardwareMenuDriverDetailsSection>());
            }
        }

        foreach (IHardwareMenuDriverDetailsSection section in combinedSections)
        {
            section.Configure(selectedController);
        }
    }

    /// <summary>
    /// Reads the stored metadata, so the communication type must already be updated there, and
    /// Configure must have run so combinedSections exists.
    /// </summary>
    public void HandleCommsTypeChanged()
    {
        foreach (IHardwareMenuDriverDetailsSection section in combinedSections)
        {
            section.SetCommunicationType(selectedMetaData.communicationType);
        }
    }

    void Awake()
    {
        EventsManager.Instance.RegisterResponder(this);
    }


    private void OnDisable()
    {
        shouldRefresh = true;
    }

    private void OnEnable()
    {
        // Re-enabling always rebuilds from the stored controller, which covers changes made while
        // hidden, so any pending refresh is cleared as already done.
        Configure(selectedController);
        shouldRefresh = false;
    }

    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }


    public void HandleLiveToggle(bool isOn)
    {
        SerialCommsManager.Instance.SetControllerLive(selectedController, isOn);
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ControllerStatusChanged)
        {
            UIEvent_ControllerStatusChanged typedEvent = baseEvent as UIEvent_ControllerStatusChanged;
            if (typedEvent.serialController == selectedController)
            {
                // Reads the state from the stored metadata rather than from the event; status
                // changes for other controllers are ignored.
                liveToggle.SetState(!selectedMetaData.Disabled, true);
            }
        }
        else if (baseEvent is UIEvent_ControllerSelected)
        {
            UIEvent_ControllerSelected typedEvent = baseEvent as UIEvent_ControllerSelected;
            // A different controller takes the deferred path: the field and metadata are switched
            // now, but the sections are reconfigured only when the animation's "refresh" event
            // arrives. Reselecting the same controller reconfigures immediately below.
            if (selectedController != typedEvent.controller)
            {
                selectedController = typedEvent.controller; 
                selectedMetaData = SerialCommsManager.Instance.controllerMetaData[selectedController];
                foreach (IHardwareMenuDriverDetailsSection section in combinedSections)
                {
                    // Sections stay paused from here until OnAnimationEvent resumes them.
                    section.Pause();
                }
                shouldRefresh = true;
                refreshAnimation.Play();
                return;
            }
            Configure(selectedController);
        }
        else if (baseEvent is UIEvent_UndoStackChanged)
        {
            UIEvent_UndoStackChanged typedEvent = baseEvent as UIEvent_UndoStackChanged;
            // After undo or redo, the selection follows whatever controller still exists. Applying
            // a create selects the new controller and reverting it selects the default. Delete is
            // the reverse.
            if (typedEvent.commandState is ControllerCreatedCommandState)
            {
                if (typedEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Apply)
                {
                    EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected((typedEvent.commandState as ControllerCreatedCommandState).controller));
                }
                else if (typedEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Revert)
                {              
                    EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(SerialCommsManager.Instance.GetDefaultController()));
                }
            }
            else if (typedEvent.commandState is ControllerDeletedCommandState)
            {
                if (typedEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Apply)
                {
                    EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(SerialCommsManager.Instance.GetDefaultController()));
                }
                else if (typedEvent.stackChangeType == UIEvent_UndoStackChanged.StackChangeType.Revert)
                {
                    EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected((typedEvent.commandState as ControllerDeletedCommandState).controller));
                }
            }
        }
    }

    public void OnAnimationEvent(AnimationClip clip, string animationEvent)
    {
        // The "refresh" event does nothing unless a refresh is pending, so other plays of the
        // animation leave the sections alone.
        if (animationEvent == "refresh" && shouldRefresh)
        {
            Configure(selectedController);
            foreach (IHardwareMenuDriverDetailsSection section in combinedSections)
            {
                section.Resume();
            }
            shouldRefresh = false;
        }
    }

    public void HandleDelete()
    {

        // With only one controller, deletion is refused outright by the "Only Driver" modal below.
        if (SerialCommsManager.Instance.GetAllControllers().Count > 1)
        {
            List<IHardwareEffector> effectorsWithThisController = SerialCommsManager.Instance.controllerMetaData[selectedController].Effectors;
            bool blocked = false;
            foreach(IHardwareEffector effector in effectorsWithThisController)
            {
                // Deletion is blocked by the first effector whose lookup returns null, and the
                // loop stops there.
                if(SerialCommsManager.Instance.GetDefaultControllerForHardwareEffector(effector, false, selectedController) == null)
                {
                    blocked = true;
                    break;
                }
            }
            if (blocked)
            {
                GenericModalData genericModalData = new GenericModalData(
                    "Cannot delete driver",
                    "You cannot delete this driver, as it is the only driver that has a compatible communication type of it's associated motors and effectors. Delete those effectors or assign them to a new compatible driver to delete this one.");
                EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(genericModalData));
            }
            else
            {
                // The deletion itself is the callback handed to the confirm modal, not run
                // directly by HandleDelete.
                GenericModalData genericModalData = new GenericModalData(
                   "Delete Driver?",
                   "Are you sure you want to delete this driver? All associated motors will be assigned to the default driver.",
                   () =>
                   {
                       // The controller, its list index and its metadata are captured before
                       // DeleteController removes them, because the undo record needs all three to
                       // restore the controller in place.
                       SerialController deletedController = selectedController;
                       int previousIndex = SerialCommsManager.Instance.GetAllControllers().IndexOf(deletedController);
                       SerialControllerMetaData deletedMetaData = SerialCommsManager.Instance.controllerMetaData[deletedController];

                       // The effectors returned here are kept in the undo record so a revert can
                       // reattach them.
                       List<IHardwareEffector> connectedEffectors = SerialCommsManager.Instance.DeleteController(deletedController, true, true);

                       //stop using the selectedController variable, as it's been deleted at this point
                       //new default controller
                       EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(SerialCommsManager.Instance.GetDefaultController()));

                       // Registered after the new selection is sent, with the index taken from
                       // before removal. For example, deleting the controller at index 2 records 2
                       // so it can be put back there.
                       StudioUndo.Instance.RegisterCommandState(new ControllerDeletedCommandState(deletedController, previousIndex, deletedMetaData, connectedEffectors));
                   });
                EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(genericModalData));
            }
        }
        else
        {
            // One-button modal with only an OK button, because there is nothing to confirm.
            GenericModalData genericModalData = new GenericModalData();
            genericModalData.titleText = "Only Driver";
            genericModalData.bodyText = "This driver cannot be deleted because you must always have at least one driver.";
            genericModalData.buttonType = GenericModalData.ButtonType.OneButton;
            genericModalData.showClose = true;
            genericModalData.buttonOneText = "OK";
            EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(genericModalData));
        }
    }
}
