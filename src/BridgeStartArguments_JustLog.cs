/// <summary>
/// Start settings whose version number, API version and sync-curve flag are all freely settable.
/// </summary>
public class BridgeStartArguments_JustLog : IBridgeStartArguments
{
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
    public bool AllowSyncCurves { get; set; }


}
