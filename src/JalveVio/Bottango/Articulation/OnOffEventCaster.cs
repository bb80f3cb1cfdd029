using BotTangoSerial;
using Newtonsoft.Json;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// An event effector that is either on or off, known to its driver by the identifier the user
    /// gave it, and off unless the project starts it on.
    /// </summary>
    public class OnOffEventCaster : EffectorPart
    {
        [JsonProperty] public string identifier = string.Empty;
        [JsonProperty] public bool startOn;

        private OnOffAnimatableDriver onOffDriver;

        public override IAnimatableDriver GetAnimatableDriver()
        {
            if (onOffDriver == null)
            {
                onOffDriver = new OnOffAnimatableDriver(this, startOn);
            }
            return onOffDriver;
        }

        public override ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target)
        {
            return new OnOffEventCasterHardwareConfiguration(identifier, () => startOn);
        }
    }
}
