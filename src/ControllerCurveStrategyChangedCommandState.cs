/*
 * Records an undoable change of the curve strategy in one controller's shared serial settings.
 * Apply writes the new strategy, Revert writes the old one, and both strategies are supplied by
 * the caller.
 */
using BotTangoSerial;

/// <summary>
/// How a driver is sent its curves changed.
/// </summary>
public class ControllerCurveStrategyChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly DriverCurveStrategy oldValue;
    public readonly DriverCurveStrategy newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerCurveStrategyChangedCommandState(SerialController controller, DriverCurveStrategy oldValue, DriverCurveStrategy newValue)
    {
        this.controller = controller;
        // The shared settings are resolved once here, so the controller's metadata entry must
        // exist when this state is constructed.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.curveStrategy = newValue;
    }

    public void Revert()
    {
        shared.curveStrategy = oldValue;
    }
}
