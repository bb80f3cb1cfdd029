using BotTangoSerial;

/// <summary>
/// One section of the driver details panel. It shows the selected driver, redraws for a new link
/// type, and is paused while the panel moves to another driver.
/// </summary>
public interface IHardwareMenuDriverDetailsSection
{
    void Configure(SerialController selectedController);
    void SetCommunicationType(SerialCommunicationType communicationType);
    void Pause();
    void Resume();
}
