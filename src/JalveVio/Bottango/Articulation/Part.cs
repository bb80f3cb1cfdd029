using Newtonsoft.Json;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// One piece of the animatronic as the project holds it.
    /// </summary>
    public abstract class Part
    {
        [JsonProperty] public string Name = string.Empty;
        [JsonIgnore] public PartView partView;

        /// <summary>
        /// The name of the part this one hangs below; empty at the top.
        /// </summary>
        [JsonProperty] public string parent = string.Empty;
    }
}
