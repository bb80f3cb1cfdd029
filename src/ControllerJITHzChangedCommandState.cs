using BotTangoSerial;

/// <summary>
/// The rate a driver is streamed instant values at changed. Made before the change, so it holds the
/// old value; given the new one after.
/// </summary>
public class ControllerJITHzChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldHz;
    public int newHz;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerJITHzChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        oldHz = shared.targetInstantHz;
    }

    public void Apply()
    {
        shared.targetInstantHz = newHz;
    }

    public void Revert()
    {
        shared.targetInstantHz = oldHz;
    }
}
