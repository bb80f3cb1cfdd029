using BotTangoSerial;

/// <summary>
/// A USB driver switched between searching ports by its query and using an exact path. Made before
/// the change, so it holds the old type and path (searching drops the path); given the new type after.
/// </summary>
public class ControllerSearchTypeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldUseExact;
    public readonly string oldExactPath;
    public bool newUseExact;
    private readonly SerialCommunicationType_USBSerial_MetaData usb;

    public ControllerSearchTypeChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        usb = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
        oldUseExact = usb.UseExactPath;
        oldExactPath = usb.SearchExactPath;
    }

    public void Apply()
    {
        usb.UseExactPath = newUseExact;
        if (!newUseExact)
        {
            usb.SearchExactPath = string.Empty;
        }
    }

    public void Revert()
    {
        usb.UseExactPath = oldUseExact;
        usb.SearchExactPath = oldExactPath;
    }
}
