using BotTangoSerial;
using Newtonsoft.Json;

/// <summary>
/// A media track played on hardware through a driver. An opened project lists them under "media",
/// each with its name, the identifier its driver knows it by, the driver it is on, its length and
/// whether it plays on hardware; on the board it is a trigger event that starts the media.
/// </summary>
public class BotMediaEffector : IHardwareEffector, IAnimatable
{
    [JsonProperty] public string name = string.Empty;
    [JsonProperty] public string identifier = string.Empty;
    [JsonProperty] public string driver = string.Empty;
    [JsonProperty] public long lengthInMS;
    [JsonProperty] public bool playOnHardware;

    private MediaAnimatableDriver animatableDriver;

    /// <summary>
    /// True while the driver this media is on is connected to its board.
    /// </summary>
    [JsonIgnore]
    public bool live
    {
        get
        {
            SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(this);
            return controller != null && SerialCommsManager.Instance.controllerMetaData[controller].Status == SerialControllerStatus.Connected;
        }
    }

    public string GetName()
    {
        return name;
    }

    public IAnimatableDriver GetAnimatableDriver()
    {
        if (animatableDriver == null)
        {
            animatableDriver = new MediaAnimatableDriver(this);
        }
        return animatableDriver;
    }

    public string GetSerialIdentifier()
    {
        return identifier;
    }

    public ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target)
    {
        return new TriggerEventCasterHardwareConfiguration(identifier);
    }

    public void RegisterWithSerialController(SerialController controller)
    {
        SerialCommsManager.Instance.RegisterEffector(this, controller);
    }

    public void DeregisterWithSerialController()
    {
        SerialCommsManager.Instance.DeregisterEffector(this);
    }
}
