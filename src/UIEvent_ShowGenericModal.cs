using JalveVio.Core.Events;

/// <summary>
/// Asks for a modal showing this data.
/// </summary>
public class UIEvent_ShowGenericModal : BaseEvent
{
    public GenericModalData genericModalData;

    public UIEvent_ShowGenericModal(GenericModalData genericModalData)
    {
        this.genericModalData = genericModalData;
    }
}
