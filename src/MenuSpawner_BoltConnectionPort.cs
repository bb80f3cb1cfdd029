using JalveVio.Core.Events;
using JalveVio.Core.UI;

/// <summary>
/// Shows the kit's port picker when the kit view asks for it.
/// </summary>
public class MenuSpawner_BoltConnectionPort : BaseMenuSpawner
{
    public override void HandleEvent(BaseEvent baseEvent)
    {
        base.HandleEvent(baseEvent);
        if (baseEvent is UIEvent_ShowBoltConnectionPortModal)
        {
            Show();
        }
    }
}
