/*
 * Stored settings for a USB serial connection: the device is found either by a search query or by
 * an exact path. The settings also hold the baud rate and the shared Bottango serial API settings.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public class SerialCommunicationType_USBSerial_MetaData : ICommunicationTypeMetaData
{
    [JsonProperty]
    public string SearchQuery = string.Empty;

    [JsonProperty]
    public string SearchExactPath = string.Empty;

    [JsonProperty]
    public bool UseExactPath;

    [JsonProperty]
    public int BaudRate;

    [JsonProperty]
    public SharedBottangoSerialAPIMetaData sharedSerialAPIMetadata { get; set; }

    public SerialCommunicationType_USBSerial_MetaData()
    {
    }

    /// <summary>
    /// Defaults are filled in only here: baud 115200, query "ACM0", exact path off, and fresh
    /// shared settings in place of null. The parameterless constructor leaves BaudRate 0 and the
    /// shared settings null.
    /// </summary>
    public SerialCommunicationType_USBSerial_MetaData(SharedBottangoSerialAPIMetaData sharedSerialAPIMetadata)
    {
        if (sharedSerialAPIMetadata == null)
        {
            this.sharedSerialAPIMetadata = new SharedBottangoSerialAPIMetaData();
        }
        else
        {
            this.sharedSerialAPIMetadata = sharedSerialAPIMetadata;
        }

        this.SearchExactPath = string.Empty;
        this.BaudRate = 115200;
        this.UseExactPath = false;
        this.SearchQuery = "ACM0";
    }
}
