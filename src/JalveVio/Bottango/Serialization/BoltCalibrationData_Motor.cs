using Newtonsoft.Json;

namespace JalveVio.Bottango.Serialization
{
    /// <summary>
    /// What a kit's data file holds for one of its servos, named by the servo's identifier on its
    /// driver: the signals the wiggle step swings it through, and the step's instruction.
    /// </summary>
    public class BoltCalibrationData_Motor
    {
        [JsonProperty] public string identifier = string.Empty;
        [JsonProperty] public int wiggleSignalStart;
        [JsonProperty] public int wiggleSignalMin;
        [JsonProperty] public int wiggleSignalMax;
        [JsonProperty] public string wiggleStepText = string.Empty;
    }
}
