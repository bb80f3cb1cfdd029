/*
 * Stored settings for a DYNAMIXEL connection, defaulting to 57600 baud and a JITHz of 60.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public class SerialCommunicationType_Dynamixel_MetaData : ICommunicationTypeMetaData
{
    [JsonProperty]
    public int baudRate = 57600;

    [JsonProperty]
    public int JITHz = 60;

    [JsonProperty]
    public string desiredPort;

    [JsonProperty]
    public bool verboseLog;

    /// <summary>
    /// Always null and left out of JSON.
    /// </summary>
    [JsonIgnore]
    public SharedBottangoSerialAPIMetaData sharedSerialAPIMetadata
    {
        get
        {
            return null;
        }
    }
}
