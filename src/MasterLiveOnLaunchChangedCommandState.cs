/// <summary>
/// Whether the drivers go live when the project opens changed. Made before the change, so it takes
/// the old value from the project defaults; given the new one after.
/// </summary>
public class MasterLiveOnLaunchChangedCommandState : ICommandState
{
    public readonly bool oldValue;
    public bool newValue;

    public MasterLiveOnLaunchChangedCommandState()
    {
        oldValue = ProjectDefaults.Instance.defaults.liveOnLaunch;
    }

    public void Apply()
    {
        ProjectDefaults.Instance.defaults.liveOnLaunch = newValue;
    }

    public void Revert()
    {
        ProjectDefaults.Instance.defaults.liveOnLaunch = oldValue;
    }
}
