using BotTangoSerial;

/// <summary>
/// The whole number a driver's curve values are scaled to changed. Made before the change, so it
/// holds the old value; given the new one after.
/// </summary>
public class ControllerInMaxChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldMax;
    public int newMax;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerInMaxChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        oldMax = shared.compressedIntMax;
    }

    public void Apply()
    {
        shared.compressedIntMax = newMax;
    }

    public void Revert()
    {
        shared.compressedIntMax = oldMax;
    }
}
