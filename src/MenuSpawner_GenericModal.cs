using JalveVio.Core.Events;
using JalveVio.Core.UI;

/// <summary>
/// Shows the generic modal with the data of each UIEvent_ShowGenericModal.
/// </summary>
public class MenuSpawner_GenericModal : BaseMenuSpawner
{
    public override void HandleEvent(BaseEvent baseEvent)
    {
        base.HandleEvent(baseEvent);
        if (baseEvent is UIEvent_ShowGenericModal showModalEvent)
        {
            Show();

            // Show() must run first, because it creates the clone that is configured here.
            clone.GetComponent<GenericModalMenu>().Configure(showModalEvent.genericModalData);
        }
    }
}
