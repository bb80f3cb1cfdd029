using System.Collections.Generic;
using BotTangoSerial;

/// <summary>
/// A driver was deleted from this index of the driver list, its effectors going to other drivers.
/// Undo puts it back at its index with its settings and those effectors; redo deletes it again.
/// </summary>
public class ControllerDeletedCommandState : ICommandState
{
    public readonly SerialController controller;
    private readonly int index;
    private readonly SerialControllerMetaData metaData;
    private List<IHardwareEffector> effectors;

    public ControllerDeletedCommandState(SerialController controller, int index, SerialControllerMetaData metaData, List<IHardwareEffector> effectors)
    {
        this.controller = controller;
        this.index = index;
        this.metaData = metaData;
        this.effectors = effectors;
    }

    public void Apply()
    {
        effectors = SerialCommsManager.Instance.DeleteController(controller, true, true);
    }

    public void Revert()
    {
        // The effectors join its settings before it starts, so it registers them as it connects.
        SerialCommsManager.Instance.controllerMetaData[controller] = metaData;
        foreach (IHardwareEffector effector in effectors)
        {
            effector.DeregisterWithSerialController();
            effector.RegisterWithSerialController(controller);
        }
        SerialCommsManager.Instance.RestoreController(controller, index);
    }
}
