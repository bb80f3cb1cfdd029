using BotTangoSerial;

/// <summary>
/// How many curves a driver buffers ahead changed. Made before the change, so it holds the old
/// value; given the new one after.
/// </summary>
public class ControllerCurveBufferSizeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly int oldBufferSize;
    public int newBufferSize;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerCurveBufferSizeChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        oldBufferSize = shared.CurvesBufferSize;
    }

    public void Apply()
    {
        shared.CurvesBufferSize = newBufferSize;
    }

    public void Revert()
    {
        shared.CurvesBufferSize = oldBufferSize;
    }
}
