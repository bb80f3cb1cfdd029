using BotTangoSerial;

/// <summary>
/// A driver's name changed. Made before the change, so it holds the old value; given the new one
/// after.
/// </summary>
public class SerialControllerNameChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly string oldName;
    public string newName;
    private readonly SerialControllerMetaData metaData;

    public SerialControllerNameChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        metaData = SerialCommsManager.Instance.controllerMetaData[controller];
        oldName = metaData.Name;
    }

    public void Apply()
    {
        metaData.Name = newName;
    }

    public void Revert()
    {
        metaData.Name = oldName;
    }
}
