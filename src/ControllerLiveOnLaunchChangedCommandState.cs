using BotTangoSerial;

/// <summary>
/// Whether a driver goes live when the project opens changed. Made before the change, so it holds
/// the old value; given the new one after.
/// </summary>
public class ControllerLiveOnLaunchChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly bool oldValue;
    public bool newValue;
    private readonly SerialControllerMetaData metaData;

    public ControllerLiveOnLaunchChangedCommandState(SerialController controller)
    {
        this.controller = controller;
        metaData = SerialCommsManager.Instance.controllerMetaData[controller];
        oldValue = metaData.LiveOnLaunch;
    }

    public void Apply()
    {
        metaData.LiveOnLaunch = newValue;
    }

    public void Revert()
    {
        metaData.LiveOnLaunch = oldValue;
    }
}
