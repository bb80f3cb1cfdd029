using System.Collections.Generic;
using BotTangoSerial;

/// <summary>
/// A driver was made, at this index of the driver list. Undo removes it again (its effectors go to
/// another compatible driver); redo puts it back at its index with those effectors.
/// </summary>
public class ControllerCreatedCommandState : ICommandState
{
    public readonly SerialController controller;
    private readonly int index;
    private List<IHardwareEffector> effectors = new List<IHardwareEffector>();

    public ControllerCreatedCommandState(SerialController controller, int index)
    {
        this.controller = controller;
        this.index = index;
    }

    public void Apply()
    {
        // The effectors join its settings before it starts, so it registers them as it connects.
        foreach (IHardwareEffector effector in effectors)
        {
            effector.DeregisterWithSerialController();
            effector.RegisterWithSerialController(controller);
        }
        SerialCommsManager.Instance.RestoreController(controller, index);
    }

    public void Revert()
    {
        effectors = SerialCommsManager.Instance.DeleteController(controller, true, true);
    }
}
