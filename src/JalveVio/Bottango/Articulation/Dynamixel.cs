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

        /// <summary>
        /// A model missing from the control tables is reported; the servo then has no registers
        /// to write, and its driver stops with an error when it registers it.
        /// </summary>
        public override ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target)
        {
            DynamixelControlTable controlTable = DynamixelModelManager.Instance.GetControlTableForModel(model);
            if (controlTable == null)
            {
                Utils.Log("ERR: Dynamixel " + Name + " is of model " + model + ", which has no control table");
            }
            return new DynamixelHardwareConfiguration(id, minGoal, maxGoal, maxSpeed, protocol, controlTable, this);
        }
    }
}
