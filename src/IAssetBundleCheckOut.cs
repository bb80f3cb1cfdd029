/// <summary>
/// Anything holding an asset bundle checked out from the StreamingAssetManager; the bundle stays
/// loaded while any holder has it checked out.
/// </summary>
public interface IAssetBundleCheckOut
{
}
