/// <summary>
/// How the studio reaches a driver.
/// </summary>
public enum SerialCommunicationType
{
    Serial,
    NetworkedSockets,
    Relay,
    Dynamixel
}
