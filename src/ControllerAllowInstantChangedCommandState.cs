/*
 * Records an undoable flip of the allowInstant flag on one controller's shared serial settings.
 * Apply writes the new value and Revert writes the old one, and both values come from the caller.
 */
using BotTangoSerial;

/// <summary>
/// Whether a driver may be sent instant moves changed.
/// </summary>
public class ControllerAllowInstantChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldValue;
    public readonly bool newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerAllowInstantChangedCommandState(SerialController controller, bool oldValue, bool newValue)
    {
        this.controller = controller;
        // The settings object is looked up once here. Apply and Revert then write to that same
        // object even if the controller's metadata is replaced later.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.allowInstant = newValue;
    }

    public void Revert()
    {
        shared.allowInstant = oldValue;
    }
}
