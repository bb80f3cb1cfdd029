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
    public SharedIxdeviaSerialAPIMetaData sharedSerialAPIMetadata { get; set; }

    public SerialCommunicationType_USBSerial_MetaData()
    {
    }

    public SerialCommunicationType_USBSerial_MetaData(SharedIxdeviaSerialAPIMetaData sharedSerialAPIMetadata)
    {
        if (sharedSerialAPIMetadata == null)
        {
            this.sharedSerialAPIMetadata = new SharedIxdeviaSerialAPIMetaData();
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
