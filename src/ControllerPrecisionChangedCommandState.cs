/*
 * Records an undoable change of driverSignalPrecision on one controller's shared serial settings.
 * Apply writes the new precision and Revert writes the old one, and both values come from the
 * caller.
 */
using BotTangoSerial;

/// <summary>
/// How a driver's curve values are written changed.
/// </summary>
public class ControllerPrecisionChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly DriverSignalPrecision oldValue;
    public readonly DriverSignalPrecision newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerPrecisionChangedCommandState(SerialController controller, DriverSignalPrecision oldValue, DriverSignalPrecision newValue)
    {
        this.controller = controller;
        // Resolving the shared settings here requires the controller's metadata entry to exist
        // when this state is constructed.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.driverSignalPrecision = newValue;
    }

    public void Revert()
    {
        shared.driverSignalPrecision = oldValue;
    }
}
