/*
 * Records an undoable switch of a controller's link type together with that type's metadata
 * object. Both directions put the type and metadata into the manager's entry, stop the controller,
 * and then move the listed effectors. Undo registers them with this controller again, and redo
 * gives each to the default compatible controller the manager picks. The new type and metadata are
 * public fields filled after construction, so they must be set before Apply runs.
 */
using System.Collections.Generic;
using BotTangoSerial;

/// <summary>
/// A driver's link type changed. The effectors that had to leave it for a compatible driver go
/// back to it on undo, and leave again on redo.
/// </summary>
public class ControllerCommunicationTypeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly SerialCommunicationType oldCommunicationType;
    public readonly ICommunicationTypeMetaData oldCommsMetadata;
    public readonly List<IHardwareEffector> deassociatedEffectors;
    public SerialCommunicationType newCommunicationType;
    public ICommunicationTypeMetaData newCommsMetadata;

    public ControllerCommunicationTypeChangedCommandState(SerialController controller, SerialCommunicationType oldCommunicationType, ICommunicationTypeMetaData oldCommsMetadata, List<IHardwareEffector> deassociatedEffectors)
    {
        this.controller = controller;
        this.oldCommunicationType = oldCommunicationType;
        this.oldCommsMetadata = oldCommsMetadata;
        // A null list becomes an empty one, so Apply and Revert loop over nothing instead of
        // throwing.
        this.deassociatedEffectors = deassociatedEffectors ?? new List<IHardwareEffector>();
    }

    public void Apply()
    {
        Set(newCommunicationType, newCommsMetadata);
        foreach (IHardwareEffector effector in deassociatedEffectors)
        {
            // Each effector leaves its current controller before it registers with the one chosen
            // for it.
            effector.DeregisterWithSerialController();
            effector.RegisterWithSerialController(SerialCommsManager.Instance.GetDefaultControllerForHardwareEffector(effector, true, controller));
        }
    }

    public void Revert()
    {
        Set(oldCommunicationType, oldCommsMetadata);
        foreach (IHardwareEffector effector in deassociatedEffectors)
        {
            effector.DeregisterWithSerialController();
            // On undo, every listed effector returns to this controller, whatever the manager
            // would pick by default.
            effector.RegisterWithSerialController(controller);
        }
    }

    private void Set(SerialCommunicationType communicationType, ICommunicationTypeMetaData commsMetadata)
    {
        SerialControllerMetaData metaData = SerialCommsManager.Instance.controllerMetaData[controller];
        metaData.communicationType = communicationType;
        metaData.communicationTypeMetaData = commsMetadata;
        // Both directions end by stopping the controller, after the new type and metadata are in
        // place.
        SerialCommsManager.Instance.StopController(controller);
    }
}
