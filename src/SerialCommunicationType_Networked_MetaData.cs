/*
 * Stored settings for a network connection: a TCP port defaulting to 59225, plus the shared
 * Bottango serial API settings.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public class SerialCommunicationType_Networked_MetaData : ICommunicationTypeMetaData
{
    [JsonProperty]
    public int networkPort = 59225;

    [JsonProperty]
    public SharedBottangoSerialAPIMetaData sharedSerialAPIMetadata { get; set; }

    public SerialCommunicationType_Networked_MetaData()
    {
    }

    /// <summary>
    /// A null argument is replaced with fresh default settings; the parameterless constructor
    /// leaves the property null.
    /// </summary>
    public SerialCommunicationType_Networked_MetaData(SharedBottangoSerialAPIMetaData sharedSerialAPIMetadata)
    {
        if (sharedSerialAPIMetadata == null)
        {
            this.sharedSerialAPIMetadata = new SharedBottangoSerialAPIMetaData();
        }
        else
        {
            this.sharedSerialAPIMetadata = sharedSerialAPIMetadata;
        }
    }
}
