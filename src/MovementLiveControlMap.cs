using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JalveVio.Bottango.Articulation;
using Newtonsoft.Json;

/// <summary>
/// A control map that moves one part, named in "part", by the values its input providers give
/// (a movement from 0 to 1). A binding with no input provider is null in the list.
/// </summary>
public class MovementLiveControlMap : ILiveControlMap
{
    [JsonProperty] public string part = string.Empty;
    [JsonProperty] public List<ControlMapInputProvider_RestAPI> inputProviders = new List<ControlMapInputProvider_RestAPI>();

    /// <summary>
    /// The part this map moves: the project's part of that name that moves by a movement, or null.
    /// </summary>
    public EffectorPart GetPart()
    {
        return PartDepot.Instance.GetParts<EffectorPart>().FirstOrDefault(p => p.Name == part && p.GetAnimatableDriver() is MovementAnimatableDriver);
    }

    public List<int> GetAllBindingIndexes(bool includeUnassigned)
    {
        return Enumerable.Range(0, inputProviders.Count).Where(index => includeUnassigned || inputProviders[index] != null).ToList();
    }

    public ControlMapInputProvider_RestAPI GetInputProviderAtBindingIndex(int bindingIndex)
    {
        return inputProviders[bindingIndex];
    }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
        foreach (ControlMapInputProvider_RestAPI inputProvider in inputProviders.Where(provider => provider != null))
        {
            inputProvider.controlMap = this;
        }
    }
}
