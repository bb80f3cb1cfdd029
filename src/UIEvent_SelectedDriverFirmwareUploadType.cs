using JalveVio.Core.Events;

/// <summary>
/// The user picked the board to upload the driver to, and whether it drives a PCA servo board.
/// </summary>
public class UIEvent_SelectedDriverFirmwareUploadType : BaseEvent
{
    public HardwareArduinoLoader.BoardModel model;
    public bool includePCA;

    public UIEvent_SelectedDriverFirmwareUploadType(HardwareArduinoLoader.BoardModel model, bool includePCA)
    {
        this.model = model;
        this.includePCA = includePCA;
    }
}
