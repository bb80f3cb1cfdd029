/// <summary>
/// How a parent driver passes commands on to a child driver.
/// </summary>
public enum RelayCommunicationType
{
    None,
    ESPNOW
}
