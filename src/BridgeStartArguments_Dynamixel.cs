/// <summary>
/// Start settings for a Dynamixel bridge: API version 2 and sync curves allowed, plus port, baud
/// rate and verbose flag.
/// </summary>
public class BridgeStartArguments_Dynamixel : IBridgeStartArguments
{
    public string VersionNumber { get { return ""; } }
    public int APIVersion { get { return 2; } }
    public bool AllowSyncCurves { get { return true; } }


    public string portName;
    public int baudRate;
    public bool verbose;
}
