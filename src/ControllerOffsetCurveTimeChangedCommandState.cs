/*
 * Records an undoable toggle of offsetBySyncTime on a controller's shared serial settings. The
 * caller gives both values, Apply writes the new one, and Revert writes the old one.
 */
using BotTangoSerial;

/// <summary>
/// Whether a driver's curve times count from the last time sync changed.
/// </summary>
public class ControllerOffsetCurveTimeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldValue;
    public readonly bool newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerOffsetCurveTimeChangedCommandState(SerialController controller, bool oldValue, bool newValue)
    {
        this.controller = controller;
        // The shared settings are captured once, so Apply and Revert keep writing to the same
        // object.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.offsetBySyncTime = newValue;
    }

    public void Revert()
    {
        shared.offsetBySyncTime = oldValue;
    }
}
