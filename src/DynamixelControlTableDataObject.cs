using System;
using Newtonsoft.Json;

/// <summary>
/// One entry of the control tables data file.
/// </summary>
[Serializable]
public class DynamixelControlTableDataObject
{
    [JsonProperty] public DynamixelControlTable controlTable;
}
