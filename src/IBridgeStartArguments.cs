/// <summary>
/// What a bridge needs to open its link, and what the handshake expects of the driver.
/// </summary>
public interface IBridgeStartArguments
{
    string VersionNumber { get; }
    int APIVersion { get; }
    bool AllowSyncCurves { get; }
}
