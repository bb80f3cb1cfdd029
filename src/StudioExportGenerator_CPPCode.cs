/*
 * Builds one C++ header text for each driver that holds selected effectors, keyed by that driver's
 * unique name. Every array gets one entry per playback setting, in that list's order, and the
 * count constant is the number of settings. The starting and idle animations are written as
 * indexes into the selected clips list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BotTangoSerial;

/// <summary>
/// The export as C++ source, one text per driver under its unique name, for that driver's
/// firmware to include: the command strings as string literals, the playback settings as
/// constants, and the per-clip settings and commands as arrays in clip order.
/// </summary>
public class StudioExportGenerator_CPPCode : IStudioExportGenerator
{
    /// <summary>
    /// Replaced by each Build call and null before the first one.
    /// </summary>
    public Dictionary<string, string> buildResult;

    public void Build(StudioExportConfig exportConfig)
    {
        buildResult = new Dictionary<string, string>();
        List<BotAnimationClip> clips = exportConfig.GetSelectedClips();
        List<StudioExportConfig.PlaybackClipSetting> settings = exportConfig.playbackClipSettings;
        Dictionary<SerialController, List<IHardwareEffector>> driversAndEffectors = exportConfig.GetSelectedEffectorsByDriver();
        List<SerialController> controllers = driversAndEffectors.Keys.ToList();
        // names[i] is used as the name of controllers[i], so the loop relies on the two lists
        // keeping the same order.
        List<string> names = StudioExport.GetUniqueControllerNames(controllers);

        for (int i = 0; i < controllers.Count; i++)
        {
            SerialController controller = controllers[i];
            List<IHardwareEffector> effectors = driversAndEffectors[controller];

            StringBuilder code = new StringBuilder();
            code.AppendLine("// Animations exported for the driver " + names[i] + ".");
            code.AppendLine("#pragma once");
            code.AppendLine("const int EXPORT_ANIMATION_COUNT = " + Value(settings.Count) + ";");
            // List.IndexOf gives -1 when the clip is not in the selected clips, which the idle
            // line notes as meaning none.
            code.AppendLine("const int EXPORT_STARTING_ANIMATION = " + Value(clips.IndexOf(exportConfig.startingClip)) + ";");
            code.AppendLine("const int EXPORT_IDLE_ANIMATION = " + Value(clips.IndexOf(exportConfig.idleClip)) + "; // -1 for none");
            code.AppendLine("const bool EXPORT_PLAY_ON_START = " + Value(exportConfig.playOnStart) + ";");
            code.AppendLine("const bool EXPORT_LOOP_ON_START = " + Value(exportConfig.loopOnStart) + ";");
            code.AppendLine("const char *const EXPORT_SETUP_COMMANDS = \"" + StudioExport.GetSetupCommandString(exportConfig, effectors, controller, true) + "\";");
            AppendArray(code, "const char *const EXPORT_ANIMATION_COMMANDS", settings.Select(setting => "\"" + StudioExport.GetAnimationCommandString(setting.clip, effectors, controller, true) + "\""));
            AppendArray(code, "const char *const EXPORT_LOOP_COMMANDS", settings.Select(setting => "\"" + StudioExport.GetAnimationLoopCommandString(setting.clip, effectors, controller, true) + "\""));
            AppendArray(code, "const unsigned long EXPORT_DURATIONS_MS", settings.Select(setting => Value(StudioExport.GetAnimationDurationInMs(setting.clip))));
            // Writes a comment that pairs each trigger type's number with its name, such as "0 "
            // followed by the name, so the numbers in EXPORT_TRIGGER_TYPES can be read.
            code.AppendLine("// trigger types: " + string.Join(", ", Enum.GetValues<StudioExportConfig.PlaybackClipSetting.TriggerType>().Select(type => Value((int)type) + " " + type)));
            AppendArray(code, "const int EXPORT_TRIGGER_TYPES", settings.Select(setting => Value((int)setting.triggerType)));
            AppendArray(code, "const int EXPORT_TRIGGER_PINS", settings.Select(setting => Value(setting.pin)));
            AppendArray(code, "const int EXPORT_ANALOG_LOW", settings.Select(setting => Value(setting.analogLow)));
            AppendArray(code, "const int EXPORT_ANALOG_HIGH", settings.Select(setting => Value(setting.analogHigh)));
            AppendArray(code, "const bool EXPORT_LOOP", settings.Select(setting => Value(setting.loop)));
            // Assigning by key means a repeated name would replace the earlier driver's text.
            buildResult[names[i]] = code.ToString();
        }
    }

    /// <summary>
    /// Leaves the array size empty so the C++ compiler counts the entries, for example "const int
    /// EXPORT_TRIGGER_PINS[] = { 2, 5 };".
    /// </summary>
    private static void AppendArray(StringBuilder code, string declaration, IEnumerable<string> values)
    {
        code.AppendLine(declaration + "[] = { " + string.Join(", ", values) + " };");
    }

    /// <summary>
    /// Bools become lowercase C++ true and false, which Convert would write as True and False, and
    /// other values use the invariant culture so the output does not depend on the machine's
    /// culture.
    /// </summary>
    private static string Value(object value)
    {
        return value is bool boolValue ? (boolValue ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
