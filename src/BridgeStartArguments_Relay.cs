/*
 * Start settings for relaying: the shared version fields plus a parent and a child serial
 * controller.
 */
using BotTangoSerial;

public class BridgeStartArguments_Relay : IBridgeStartArguments
{
    public string VersionNumber { get; set; }
    public int APIVersion { get; set; }
    public bool AllowSyncCurves { get; set; }
    public SerialController parentController;
    public SerialController childController;
}
