using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// A named set of control maps that lets live inputs move parts.
/// </summary>
public class ControlScheme
{
    [JsonProperty] public string name = string.Empty;
    [JsonProperty] public List<MovementLiveControlMap> controlMaps = new List<MovementLiveControlMap>();

    /// <summary>
    /// The scheme's control maps; with includeMapsWithoutPart also those whose part is not in the
    /// project.
    /// </summary>
    public List<ILiveControlMap> GetControlMaps(bool includeMapsWithoutPart)
    {
        return controlMaps.Where(map => includeMapsWithoutPart || map.GetPart() != null).Cast<ILiveControlMap>().ToList();
    }
}
