using BotTangoSerial;

/// <summary>
/// The rate a Dynamixel bus is sent positions at changed. Made before the change, so it holds the
/// old value; given the new one after.
/// </summary>
public class ControllerDynamixelHzChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldHz;
    public int newHz;
    private readonly SerialCommunicationType_Dynamixel_MetaData dynamixel;

    public ControllerDynamixelHzChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        dynamixel = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData;
        oldHz = dynamixel.JITHz;
    }

    public void Apply()
    {
        dynamixel.JITHz = newHz;
    }

    public void Revert()
    {
        dynamixel.JITHz = oldHz;
    }
}
