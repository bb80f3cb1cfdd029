using BotTangoSerial;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using UnityEngine;

/// <summary>
/// The kit's port picker: a port picked from its list becomes the kit driver's exact path and the kit
/// reconnects on it; cancel leaves the path as it was.
/// </summary>
public class BoltConnectionPortMenu : BaseMenu
{
    [SerializeField] HardwareMenuPortsList portsList;

    public override void Configure()
    {
        base.Configure();
        portsList.Configure();
        EventsManager.Instance.SendEvent(new UIEvent_PortIndicationBegun((string portName) =>
        {
            SerialController controller = SerialCommsManager.Instance.GetDefaultController();
            (SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).SearchExactPath = portName;
            EventsManager.Instance.SendEvent(new UIEvent_PortIndicationEnd());
            SerialCommsManager.Instance.RefreshBoltConnection();
            Hide();
        }));
    }

    public void HandleCancel()
    {
        EventsManager.Instance.SendEvent(new UIEvent_PortIndicationEnd());
        Hide();
    }
}
