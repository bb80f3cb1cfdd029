using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BotTangoSerial;

/// <summary>
/// The export as files for SD cards: a folder per driver, under its unique name, inside the
/// config's sdCardFolder. setup.txt holds the setup commands; clips.txt the playback settings as
/// comma separated lines ("start,&lt;index&gt;", "idle,&lt;index or -1&gt;", "playOnStart,&lt;0|1&gt;",
/// "loopOnStart,&lt;0|1&gt;", then per clip "clip,&lt;index&gt;,&lt;duration ms&gt;,&lt;trigger type&gt;,&lt;pin&gt;,&lt;analog
/// low&gt;,&lt;analog high&gt;,&lt;loop 0|1&gt;"); clip&lt;index&gt;.txt and loop&lt;index&gt;.txt each clip's animation
/// and loop commands. One command a line.
/// </summary>
public class StudioExportGenerator_SDCard : IStudioExportGenerator
{
    /// <summary>
    /// The paths of the files written.
    /// </summary>
    public List<string> buildResult;

    public void Build(StudioExportConfig exportConfig)
    {
        buildResult = new List<string>();
        List<BotAnimationClip> clips = exportConfig.GetSelectedClips();
        List<StudioExportConfig.PlaybackClipSetting> settings = exportConfig.playbackClipSettings;
        Dictionary<SerialController, List<IHardwareEffector>> driversAndEffectors = exportConfig.GetSelectedEffectorsByDriver();
        List<SerialController> controllers = driversAndEffectors.Keys.ToList();
        List<string> names = StudioExport.GetUniqueControllerNames(controllers);

        for (int i = 0; i < controllers.Count; i++)
        {
            SerialController controller = controllers[i];
            List<IHardwareEffector> effectors = driversAndEffectors[controller];
            string folder = Path.Combine(exportConfig.sdCardFolder, names[i]);
            Directory.CreateDirectory(folder);

            WriteFile(folder, "setup.txt", StudioExport.GetSetupCommandString(exportConfig, effectors, controller, false));
            string clipSettings = Line("start", clips.IndexOf(exportConfig.startingClip)) + Line("idle", clips.IndexOf(exportConfig.idleClip))
                + Line("playOnStart", exportConfig.playOnStart ? 1 : 0) + Line("loopOnStart", exportConfig.loopOnStart ? 1 : 0);
            for (int clipIndex = 0; clipIndex < settings.Count; clipIndex++)
            {
                StudioExportConfig.PlaybackClipSetting setting = settings[clipIndex];
                clipSettings += Line("clip", clipIndex, StudioExport.GetAnimationDurationInMs(setting.clip), (int)setting.triggerType,
                    setting.pin, setting.analogLow, setting.analogHigh, setting.loop ? 1 : 0);
                WriteFile(folder, "clip" + clipIndex + ".txt", StudioExport.GetAnimationCommandString(setting.clip, effectors, controller, false));
                WriteFile(folder, "loop" + clipIndex + ".txt", StudioExport.GetAnimationLoopCommandString(setting.clip, effectors, controller, false));
            }
            WriteFile(folder, "clips.txt", clipSettings);
        }
    }

    private static string Line(params object[] tokens)
    {
        return string.Join(",", tokens.Select(token => Convert.ToString(token, CultureInfo.InvariantCulture))) + "\n";
    }

    private void WriteFile(string folder, string fileName, string text)
    {
        string path = Path.Combine(folder, fileName);
        File.WriteAllText(path, text);
        buildResult.Add(path);
    }
}
