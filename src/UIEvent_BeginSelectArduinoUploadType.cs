using JalveVio.Core.Events;

/// <summary>
/// Asks the user which board to upload the driver to, and whether with a PCA servo board; the
/// answer comes as a UIEvent_SelectedDriverFirmwareUploadType.
/// </summary>
public class UIEvent_BeginSelectArduinoUploadType : BaseEvent
{
}
