using System;
using Newtonsoft.Json;

/// <summary>
/// Where a Dynamixel model keeps the registers the studio writes, and how wide each one is.
/// </summary>
[Serializable]
public class DynamixelControlTable
{
    [JsonProperty] public string modelName;
    [JsonProperty] public ushort goalPosition;
    [JsonProperty] public ExecutableCommand_Dynamixel.DataLength goalPositionDataLength;
    [JsonProperty] public ushort torque;
    [JsonProperty] public ExecutableCommand_Dynamixel.DataLength torqueDataLength;
}
