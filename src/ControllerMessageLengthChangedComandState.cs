using BotTangoSerial;

/// <summary>
/// The longest command a driver takes changed. Made before the change, so it holds the old value;
/// given the new one after.
/// </summary>
public class ControllerMessageLengthChangedComandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldLength;
    public int newLength;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerMessageLengthChangedComandState(SerialController controller)
    {
        this.controller = controller;
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        oldLength = shared.maxMessageLength;
    }

    public void Apply()
    {
        shared.maxMessageLength = newLength;
    }

    public void Revert()
    {
        shared.maxMessageLength = oldLength;
    }
}
