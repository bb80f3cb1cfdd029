using JalveVio.Core.Events;
using JalveVio.Core.UI;

/// <summary>
/// The board picker: each board's button (the Uno and the Mega with or without a PCA servo board)
/// answers with that choice and closes the picker; cancel closes it with no answer.
/// </summary>
public class ArduinoUploadTypeMenu : BaseMenu
{
    public void HandleUnoNano() => Select(HardwareArduinoLoader.BoardModel.UnoNano, false);

    public void HandleUnoNanoPCA() => Select(HardwareArduinoLoader.BoardModel.UnoNano, true);

    public void HandleMega() => Select(HardwareArduinoLoader.BoardModel.Mega, false);

    public void HandleMegaPCA() => Select(HardwareArduinoLoader.BoardModel.Mega, true);

    public void HandleImpulse() => Select(HardwareArduinoLoader.BoardModel.Bottango_Impulse, false);

    public void HandleCancel() => Hide();

    private void Select(HardwareArduinoLoader.BoardModel model, bool includePCA)
    {
        EventsManager.Instance.SendEvent(new UIEvent_SelectedDriverFirmwareUploadType(model, includePCA));
        Hide();
    }
}
