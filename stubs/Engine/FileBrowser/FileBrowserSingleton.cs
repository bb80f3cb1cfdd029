// Stand-in for the operating system's file dialog (outside code): no dialog opens. A save answers with the
// path in the STUDIO_SAVE_PATH setting (an environment variable, or SavePath set by the start or a test),
// and with an empty path when none is set, as a cancelled dialog does.
using System;

public class FileBrowserSingleton
{
    private static FileBrowserSingleton _instance;
    public static FileBrowserSingleton Instance => _instance ??= new FileBrowserSingleton();

    public string SavePath { get; set; } = Environment.GetEnvironmentVariable("STUDIO_SAVE_PATH") ?? string.Empty;

    /// <summary>Asks where to save a file of the given name and extension; the callback gets the chosen path.</summary>
    public void SaveFile(string defaultName, string extension, Action<string> onPathChosen)
    {
        onPathChosen(SavePath);
    }
}
