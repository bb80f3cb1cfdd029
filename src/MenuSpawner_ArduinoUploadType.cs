using JalveVio.Core.Events;
using JalveVio.Core.UI;

/// <summary>
/// Shows the board picker when an upload asks which board the driver goes to.
/// </summary>
public class MenuSpawner_ArduinoUploadType : BaseMenuSpawner
{
    public override void HandleEvent(BaseEvent baseEvent)
    {
        base.HandleEvent(baseEvent);
        if (baseEvent is UIEvent_BeginSelectArduinoUploadType)
        {
            Show();
        }
    }
}
