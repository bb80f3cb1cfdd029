using BotTangoSerial;

/// <summary>
/// The baud rate of a USB driver or a Dynamixel bus changed. Made before the change, so it holds the
/// old rate; given the new one after.
/// </summary>
public class ControllerBaudRateChangedComandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldRate;
    public int newRate;
    private readonly ICommunicationTypeMetaData communicationTypeMetaData;

    public ControllerBaudRateChangedComandState(SerialController controller)
    {
        this.controller = controller;
        communicationTypeMetaData = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData;
        oldRate = communicationTypeMetaData is SerialCommunicationType_Dynamixel_MetaData dynamixel
            ? dynamixel.baudRate
            : (communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).BaudRate;
    }

    public void Apply()
    {
        SetRate(newRate);
    }

    public void Revert()
    {
        SetRate(oldRate);
    }

    private void SetRate(int rate)
    {
        if (communicationTypeMetaData is SerialCommunicationType_Dynamixel_MetaData dynamixel)
        {
            dynamixel.baudRate = rate;
        }
        else
        {
            (communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).BaudRate = rate;
        }
    }
}
