using BotTangoSerial;

/// <summary>
/// The text a USB driver looks for in port names changed. Made before the change, so it holds the
/// old value; given the new one after.
/// </summary>
public class ControllerSearchQueryChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly string oldQuery;
    public string newQuery;
    private readonly SerialCommunicationType_USBSerial_MetaData usb;

    public ControllerSearchQueryChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        usb = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
        oldQuery = usb.SearchQuery;
    }

    public void Apply()
    {
        usb.SearchQuery = newQuery;
    }

    public void Revert()
    {
        usb.SearchQuery = oldQuery;
    }
}
