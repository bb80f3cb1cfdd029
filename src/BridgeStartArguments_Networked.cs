/// <summary>
/// Start settings carrying the shared version fields plus a network port number.
/// </summary>
public class BridgeStartArguments_Networked : IBridgeStartArguments
{
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
    public bool AllowSyncCurves { get; set; }
    public int port;
}
