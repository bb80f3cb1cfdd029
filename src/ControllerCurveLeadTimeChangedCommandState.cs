using BotTangoSerial;

/// <summary>
/// How far ahead a driver is sent curves changed. Made before the change, so it holds the old
/// value; given the new one after.
/// </summary>
public class ControllerCurveLeadTimeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldLeadTime;
    public int newLeadTime;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerCurveLeadTimeChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        oldLeadTime = shared.MaxCurveLeadTimeMS;
    }

    public void Apply()
    {
        shared.MaxCurveLeadTimeMS = newLeadTime;
    }

    public void Revert()
    {
        shared.MaxCurveLeadTimeMS = oldLeadTime;
    }
}
