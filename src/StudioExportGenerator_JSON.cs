using System.Collections.Generic;
using System.Linq;
using BotTangoSerial;
using Newtonsoft.Json.Linq;

/// <summary>
/// The export as JSON: an object per driver under its unique name, holding its setup commands,
/// the playback settings (starting and idle clip as indexes into its animations, -1 for none) and
/// per clip its settings, its animation commands and the commands that loop it back to its start.
/// </summary>
public class StudioExportGenerator_JSON : IStudioExportGenerator
{
    public JObject buildResult;

    public void Build(StudioExportConfig exportConfig)
    {
        buildResult = new JObject();
        List<BotAnimationClip> clips = exportConfig.GetSelectedClips();
        Dictionary<SerialController, List<IHardwareEffector>> driversAndEffectors = exportConfig.GetSelectedEffectorsByDriver();
        List<SerialController> controllers = driversAndEffectors.Keys.ToList();
        List<string> names = StudioExport.GetUniqueControllerNames(controllers);

        for (int i = 0; i < controllers.Count; i++)
        {
            List<IHardwareEffector> effectors = driversAndEffectors[controllers[i]];
            JArray animations = new JArray();
            foreach (StudioExportConfig.PlaybackClipSetting setting in exportConfig.playbackClipSettings)
            {
                animations.Add(new JObject
                {
                    ["name"] = setting.clip.name,
                    ["durationInMS"] = StudioExport.GetAnimationDurationInMs(setting.clip),
                    ["triggerType"] = setting.triggerType.ToString(),
                    ["pin"] = setting.pin,
                    ["analogLow"] = setting.analogLow,
                    ["analogHigh"] = setting.analogHigh,
                    ["loop"] = setting.loop,
                    ["commands"] = StudioExport.GetAnimationCommandString(setting.clip, effectors, controllers[i], false),
                    ["loopCommands"] = StudioExport.GetAnimationLoopCommandString(setting.clip, effectors, controllers[i], false)
                });
            }

            buildResult[names[i]] = new JObject
            {
                ["setup"] = StudioExport.GetSetupCommandString(exportConfig, effectors, controllers[i], false),
                ["startingAnimation"] = clips.IndexOf(exportConfig.startingClip),
                ["idleAnimation"] = clips.IndexOf(exportConfig.idleClip),
                ["playOnStart"] = exportConfig.playOnStart,
                ["loopOnStart"] = exportConfig.loopOnStart,
                ["animations"] = animations
            };
        }
    }
}
