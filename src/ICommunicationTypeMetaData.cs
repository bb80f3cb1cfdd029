/// <summary>
/// Link-type settings of a driver; the serial API settings are shared by the USB and networked
/// links, and absent (null) on a Dynamixel bus.
/// </summary>
public interface ICommunicationTypeMetaData
{
    SharedBottangoSerialAPIMetaData sharedSerialAPIMetadata { get; }
}
