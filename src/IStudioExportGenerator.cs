/// <summary>
/// Turns an export config into one output format: Build fills the generator's result from the
/// config's clips, effectors and playback settings.
/// </summary>
public interface IStudioExportGenerator
{
    void Build(StudioExportConfig exportConfig);
}
