/// <summary>
/// Binds inputs to a part for live control: each binding, by its index, may hold an input provider
/// that feeds it values.
/// </summary>
public interface ILiveControlMap
{
    /// <summary>
    /// The indexes of the map's bindings; with includeUnassigned also those holding no input
    /// provider.
    /// </summary>
    System.Collections.Generic.List<int> GetAllBindingIndexes(bool includeUnassigned);

    /// <summary>
    /// The input provider at the binding, or null when none is assigned there.
    /// </summary>
    ControlMapInputProvider_RestAPI GetInputProviderAtBindingIndex(int bindingIndex);
}
