/*
 * Records an undoable change to allowSyncCurves on a controller's shared serial settings. Both
 * values are passed in, so the state can be built after the change is already made.
 */
using BotTangoSerial;

/// <summary>
/// Whether a driver is sent curves in synchronized packets changed.
/// </summary>
public class ControllerAllowSerialSyncChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldValue;
    public readonly bool newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerAllowSerialSyncChangedCommandState(SerialController controller, bool oldValue, bool newValue)
    {
        this.controller = controller;
        // The shared settings are captured at construction, and later Apply and Revert calls go to
        // this captured object.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.allowSyncCurves = newValue;
    }

    public void Revert()
    {
        shared.allowSyncCurves = oldValue;
    }
}
