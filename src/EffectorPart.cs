using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using Newtonsoft.Json;

/// <summary>
/// A part that is also an effector on a driver. Registering it adds it to the driver's effectors
/// and, when that driver is running, registers it on the board at once.
/// </summary>
public abstract class EffectorPart : Part, IHardwareEffector
{
    /// <summary>
    /// The name of the driver the project file puts this part on.
    /// </summary>
    [JsonProperty] public string driver = string.Empty;

    public abstract ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target);

    public string GetSerialIdentifier()
    {
        return GenerateSerialHardwareConfiguration(null).GetIdentifier();
    }

    public void RegisterWithSerialController(SerialController controller)
    {
        SerialCommsManager.Instance.controllerMetaData[controller].AddEffector(this);
        if (controller.IsStarted)
        {
            controller.AddPriorityCommand(GenerateSerialHardwareConfiguration(null).GetRegisterCommandIntent());
        }
    }

    public void DeregisterWithSerialController()
    {
        SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(this);
        if (controller == null)
        {
            return;
        }
        SerialCommsManager.Instance.controllerMetaData[controller].RemoveEffector(this);
        if (controller.IsStarted)
        {
            controller.AddPriorityCommand(GenerateSerialHardwareConfiguration(null).GetDeregisterCommandIntent());
        }
    }
}
