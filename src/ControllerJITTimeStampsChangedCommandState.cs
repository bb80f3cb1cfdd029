/*
 * Records an undoable change to includeJITTimeStamps in one controller's shared serial settings.
 * The caller passes both values, Apply sets the new one, and Revert sets the old one.
 */
using BotTangoSerial;

/// <summary>
/// Whether streamed instant values carry time stamps changed.
/// </summary>
public class ControllerJITTimeStampsChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldValue;
    public readonly bool newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerJITTimeStampsChangedCommandState(SerialController controller, bool oldValue, bool newValue)
    {
        this.controller = controller;
        // The shared settings are captured here, and Apply and Revert keep writing to this
        // captured object.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.includeJITTimeStamps = newValue;
    }

    public void Revert()
    {
        shared.includeJITTimeStamps = oldValue;
    }
}
