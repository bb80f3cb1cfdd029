/*
 * Records an undoable toggle of verboseLog on a Dynamixel controller's link metadata. Apply sets
 * the new flag and Revert sets the old one.
 */
using BotTangoSerial;

/// <summary>
/// Whether a Dynamixel bus logs every packet changed.
/// </summary>
public class ControllerDynamixeVerboseLogCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldValue;
    public readonly bool newValue;
    private readonly SerialCommunicationType_Dynamixel_MetaData dynamixel;

    public ControllerDynamixeVerboseLogCommandState(SerialController controller, bool oldValue, bool newValue)
    {
        this.controller = controller;
        // This is only valid for a controller whose link metadata is Dynamixel. Otherwise the cast
        // yields null and Apply or Revert throw.
        dynamixel = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        dynamixel.verboseLog = newValue;
    }

    public void Revert()
    {
        dynamixel.verboseLog = oldValue;
    }
}
