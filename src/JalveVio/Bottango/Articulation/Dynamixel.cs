using BotTangoSerial;
using Newtonsoft.Json;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// A Dynamixel servo: its bus id, model (which names its control table) and protocol, and the
    /// goal positions it moves between.
    /// </summary>
    public class Dynamixel : EffectorPart
    {
        [JsonProperty] public byte id;
        [JsonProperty] public string model = string.Empty;
        [JsonProperty] public int protocol = 2;
        [JsonProperty] public int minGoal;
        [JsonProperty] public int maxGoal;
        [JsonProperty] public int maxSpeed;

        public override ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target)
        {
            return new DynamixelHardwareConfiguration(id, minGoal, maxGoal, maxSpeed, protocol, DynamixelModelManager.Instance.GetControlTableForModel(model), this);
        }
    }
}
