/// <summary>
/// Start settings for a serial link: the shared version fields plus port name and baud rate.
/// </summary>
public class BridgeStartArguments_Serial : IBridgeStartArguments
{
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
    public bool AllowSyncCurves { get; set; }
    public string portName;
    public int baudRate;
}
