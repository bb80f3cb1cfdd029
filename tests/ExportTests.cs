/*
 * These tests export the fixed two-driver project in the JSON, C++ code and SD card formats and
 * compare each driver's setup, clip commands, loop commands and playback settings. They also cover
 * how StudioExportConfig keeps its clip list, its starting and idle clips and its selected
 * effectors, and how Validate and Clone behave. Most tests first call OpenAndSelectAll, which
 * starts the studio and returns a config covering every clip with their effectors selected.
 * BuildJson turns a config into a JObject keyed by driver name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Export of a project with two drivers, not live: Head with the servo Jaw (pin 9) and Tail with
/// the colour light Lamp (orange at full). Clips at 15 fps: "Wave" (2000 ms; Jaw 0.5, 1, 0 at
/// frames 0, 15, 30; Lamp 0 to 1) and "Blink" (1000 ms; Lamp 1 to 0).
/// </summary>
public class ExportTests : StudioTest
{
    /// <summary>
    /// Single quotes become double quotes before parsing. STRATEGY sets Tail's curve strategy,
    /// while Head gives none.
    /// </summary>
    private const string Project = @"{'defaults':{'liveOnLaunch':false},
 'drivers':[{'Name':'Head','communicationType':'NetworkedSockets','communicationTypeMetaData':{'networkPort':1}},
            {'Name':'Tail','communicationType':'NetworkedSockets','communicationTypeMetaData':{'networkPort':2,'sharedSerialAPIMetadata':{'curveStrategy':'STRATEGY','targetInstantHz':2}}}],
 'parts':[{'type':'Motor','Name':'Jaw','driver':'Head','hardwareType':'PinServo','pin':9,'minSignal':1000,'maxSignal':2000,'maxSpeed':300,'startSignal':1500},
          {'type':'CurvedEventCaster','Name':'Lamp','driver':'Tail','identifier':'lamp','color':{'r':1,'g':0.5,'b':0}}],
 'animations':[{'name':'Wave','fps':15,'durationInFrames':30,'tracks':[
     {'part':'Jaw','keyframes':[{'frame':0,'movement':0.5},{'frame':15,'movement':1.0},{'frame':30,'movement':0.0}]},
     {'part':'Lamp','keyframes':[{'frame':0,'movement':0.0},{'frame':30,'movement':1.0}]}]},
   {'name':'Blink','fps':15,'durationInFrames':15,'tracks':[{'part':'Lamp','keyframes':[{'frame':0,'movement':1.0},{'frame':15,'movement':0.0}]}]}]}";

    /// <summary>
    /// This is the studio's live clip list, so removing from it (RemoveAt, Clear) makes clips
    /// vanish from under a config.
    /// </summary>
    private static List<BotAnimationClip> Clips => AnimationManager.Instance.animationClips;

    /// <summary>
    /// First throws if the project has no part with that name.
    /// </summary>
    private static EffectorPart Part(string name) => PartDepot.Instance.GetParts<EffectorPart>().First(p => p.Name == name);

    /// <summary>
    /// Opens the project and makes the config an export of every clip would.
    /// </summary>
    private static StudioExportConfig OpenAndSelectAll(string tailStrategy = "Upload")
    {
        Start(JObject.Parse(Project.Replace("STRATEGY", tailStrategy).Replace('\'', '"')));
        StudioExportConfig config = new StudioExportConfig();
        config.AddClips(Clips);
        // Effectors are picked from the selected clips' tracks: here Jaw, then Lamp.
        config.ReselectEffectorsForClips();
        return config;
    }

    private static JObject BuildJson(StudioExportConfig config)
    {
        // The format must be json before Build, or the cast to the JSON generator fails.
        config.format = StudioExportConfig.Format.json;
        return JObject.Parse(((StudioExportGenerator_JSON)StudioExport.Build(config)).buildResult.ToString());
    }

    [Fact]
    public void EachFormatCarriesEveryDriversSetupClipsAndSettings()
    {
        StudioExportConfig config = OpenAndSelectAll();
        // Clips[1] is "Blink"; the starting clip stays "Wave", index 0.
        config.idleClip = Clips[1];
        StudioExportConfig.PlaybackClipSetting blink = config.GetClipSettings(Clips[1]);
        (blink.triggerType, blink.pin, blink.loop) = (StudioExportConfig.PlaybackClipSetting.TriggerType.PinHigh, 4, true);
        // SD output is written under folder/driver and the folder is deleted at the end.
        config.sdCardFolder = Directory.CreateTempSubdirectory().FullName;

        JObject json = BuildJson(config);
        config.format = StudioExportConfig.Format.code;
        Dictionary<string, string> code = ((StudioExportGenerator_CPPCode)StudioExport.Build(config)).buildResult;
        config.format = StudioExportConfig.Format.sd;
        StudioExport.Build(config);

        Assert.Equal(new[] { "Head", "Tail" }, json.Properties().Select(p => p.Name));
        // Jaw registers with pin 9, signals 1000 to 2000, speed 300 and start 1500, as set in the
        // project.
        Assert.Equal("rSVPin,9,1000,2000,300,1500\n", (string)json["Head"]["setup"]);
        // Lamp is registered at the first pose of the starting clip "Wave", where its movement is
        // 0, giving 0,0,0.
        Assert.Equal("rCEC,lamp,0,0,0\n", (string)json["Tail"]["setup"]);
        // Wave is 30 frames at 15 fps, or 2000 ms, and gives two 1000 ms segments. The values 4096
        // and 8192 sit at the keys with movement 0.5 and 1.0, and the second line runs 8192 back
        // to 0 as Jaw goes from 1.0 to 0.0.
        Assert.Equal("sC,9,0,1000,4096,333,0,8192,-333,0\nsC,9,1000,1000,8192,333,0,0,-333,0\n", (string)json["Head"]["animations"][0]["commands"]);
        // "Blink" has no Jaw track, so Head exports no commands for it.
        Assert.Equal("", (string)json["Head"]["animations"][1]["commands"]);
        // Lamp goes from full orange (1, 0.5, 0, shown as 255,128,0) to 0,0,0 over Blink's 1000
        // ms.
        Assert.Equal("sCC,lamp,0,1000,255,128,0,0,0,0\n", (string)json["Tail"]["animations"][1]["commands"]);
        // These are starting clip 0, idle clip 1 and play on start, with Blink triggered by pin 4
        // going high, looping, and lasting 1000 ms.
        Assert.Equal((0, 1, true, "PinHigh", 4, true, 1000L), ((int)json["Tail"]["startingAnimation"], (int)json["Tail"]["idleAnimation"], (bool)json["Tail"]["playOnStart"],
            (string)json["Tail"]["animations"][1]["triggerType"], (int)json["Tail"]["animations"][1]["pin"], (bool)json["Tail"]["animations"][1]["loop"], (long)json["Tail"]["animations"][1]["durationInMS"]));

        // The code and SD formats must carry exactly the JSON strings for each driver.
        foreach (string driver in new[] { "Head", "Tail" })
        {
            JArray clips = (JArray)json[driver]["animations"];
            string folder = Path.Combine(config.sdCardFolder, driver);
            Assert.Equal((string)json[driver]["setup"], File.ReadAllText(Path.Combine(folder, "setup.txt")));
            // Inside the C++ strings each newline is written as the two characters \n.
            Assert.Contains("EXPORT_SETUP_COMMANDS = \"" + ((string)json[driver]["setup"]).Replace("\n", "\\n") + "\";", code[driver]);
            Assert.Contains("EXPORT_ANIMATION_COMMANDS[] = { " + string.Join(", ", clips.Select(c => "\"" + ((string)c["commands"]).Replace("\n", "\\n") + "\"")) + " };", code[driver]);
            Assert.Contains("EXPORT_LOOP_COMMANDS[] = { " + string.Join(", ", clips.Select(c => "\"" + ((string)c["loopCommands"]).Replace("\n", "\\n") + "\"")) + " };", code[driver]);
            for (int i = 0; i < clips.Count; i++)
            {
                Assert.Equal((string)clips[i]["commands"], File.ReadAllText(Path.Combine(folder, $"clip{i}.txt")));
                Assert.Equal((string)clips[i]["loopCommands"], File.ReadAllText(Path.Combine(folder, $"loop{i}.txt")));
            }
            // Playback settings belong to the config, so clips.txt is the same for both drivers.
            // Blink's line carries trigger type 1, pin 4 and loop 1.
            Assert.Equal("start,0\nidle,1\nplayOnStart,1\nloopOnStart,1\nclip,0,2000,0,0,0,0,0\nclip,1,1000,1,4,0,0,1\n", File.ReadAllText(Path.Combine(folder, "clips.txt")));
            Assert.Contains("const int EXPORT_IDLE_ANIMATION = 1;", code[driver]);
            // None is written as 0 and PinHigh as 1.
            Assert.Contains("const int EXPORT_TRIGGER_TYPES[] = { 0, 1 };", code[driver]);
            Assert.Contains("const int EXPORT_TRIGGER_PINS[] = { 0, 4 };", code[driver]);
            Assert.Contains("const bool EXPORT_LOOP[] = { false, true };", code[driver]);
        }
        Directory.Delete(config.sdCardFolder, true);
    }

    /// <summary>
    /// Wave ends with Jaw at 0.0 and Lamp at 1.0, so the loop starts at 2000 ms and moves back to
    /// the first pose: Jaw to 4096 (0.5) over 500 ms, and Lamp from 255,128,0 to 0,0,0. Once Jaw's
    /// last key is also 0.5, Head has nothing to move.
    /// </summary>
    [Theory]
    [InlineData("Head", false, "sC,9,2000,500,0,167,0,4096,-167,0\n")]
    [InlineData("Tail", false, "sCC,lamp,2000,1000,255,128,0,0,0,0\n")]
    [InlineData("Head", true, "")]
    public void LoopCommandsRunFromTheLastPoseBackToTheFirstRightAfterTheClip(string driver, bool endWhereItStarts, string expected)
    {
        StudioExportConfig config = OpenAndSelectAll();
        config.GetClipSettings(Clips[0]).loop = true;
        if (endWhereItStarts)
        {
            // Setting frame 30 to 0.5 makes Jaw's last pose equal its first.
            Clips[0].GetValidTracks().OfType<DimensionalAnimationTrack>().First(t => t.part == "Jaw").SetKeyframe(30, 0.5f);
        }

        Assert.Equal(expected, (string)BuildJson(config)[driver]["animations"][0]["loopCommands"]);
    }

    [Fact]
    public void JustInTimeDriversGetTheClipSampledAtTheirRate()
    {
        // Tail has targetInstantHz 2, so Blink's 1000 ms is sampled every 500 ms.
        StudioExportConfig config = OpenAndSelectAll("JITInstant");

        // Samples at 0, 500 and 1000 ms; a fresh intent's first interval runs from 0, so time 0 sends nothing.
        Assert.Equal("sCCI,lamp,128,64,0\nsCCI,lamp,0,0,0\n", (string)BuildJson(config)["Tail"]["animations"][1]["commands"]);
    }

    /// <summary>
    /// The first clip in the list is the starting clip, and Lamp registers at its first pose: 0 in
    /// "Wave", full in "Blink". Head is exported only if Jaw is still selected, and Jaw is dropped
    /// either by removing it or because "Blink" has no Jaw track.
    /// </summary>
    [Theory]
    [InlineData("Wave,Blink", true, "rCEC,lamp,0,0,0\n", true)]
    [InlineData("Blink,Wave", true, "rCEC,lamp,255,128,0\n", true)]
    [InlineData("Wave,Blink", false, "rCEC,lamp,0,0,0\n", false)]
    [InlineData("Blink", true, "rCEC,lamp,255,128,0\n", false)]
    public void EffectorsRegisterAtTheStartingClipsFirstPoseAndOnlyDriversWithSelectedEffectorsExport(string clips, bool keepJaw, string lampSetup, bool headExported)
    {
        // This call only starts the studio; its config is thrown away so the clip order can be
        // chosen.
        OpenAndSelectAll();
        StudioExportConfig config = new StudioExportConfig();
        config.AddClips(clips.Split(',').Select(name => Clips.First(c => c.name == name)).ToList());
        config.ReselectEffectorsForClips();
        if (!keepJaw)
        {
            // Jaw is removed after reselecting, since ReselectEffectorsForClips would add it back.
            config.selectedEffectors.Remove(Part("Jaw"));
        }

        JObject json = BuildJson(config);

        Assert.Equal(lampSetup, (string)json["Tail"]["setup"]);
        Assert.Equal(headExported, json.ContainsKey("Head"));
    }

    /// <summary>
    /// The second "Arm" becomes Arm1 and the third becomes Arm2 because Arm1 is taken. The given
    /// name "Arm1" then becomes Arm11.
    /// </summary>
    [Fact]
    public void RepeatedDriverNamesGetTheLowestFreeSuffix()
    {
        // An empty project, only so the studio and its manager exist.
        Start(new JObject());
        List<SerialController> controllers = new[] { "Arm", "Arm", "Leg", "Arm", "Arm1" }.Select(name => SerialCommsManager.Instance.CreateController(name)).ToList();

        Assert.Equal(new[] { "Arm", "Arm1", "Leg", "Arm2", "Arm11" }, StudioExport.GetUniqueControllerNames(controllers));
    }

    [Fact]
    public void ConfigAddsAtAnIndexAndKeepsItsStartingClipInTheList()
    {
        StudioExportConfig config = OpenAndSelectAll();
        // Removing the starting clip "Wave" makes "Blink" the starting clip.
        config.RemoveClip(Clips[0]);
        Assert.Equal(Clips[1], config.startingClip);

        // After this, "Blink" is already in the list, so adding it at 0 neither moves nor repeats
        // it. The starting clip also stays "Blink" even though "Wave" now comes first.
        config.AddClip(Clips[0], 0);
        config.AddClip(Clips[1], 0);
        Assert.Equal(new[] { Clips[0], Clips[1] }, config.GetSelectedClips());
        Assert.Equal(Clips[1], config.startingClip);

        // Removing the starting clip falls back to the clip that remains, and removing the last
        // clip leaves null.
        config.RemoveClip(Clips[1]);
        Assert.Equal(Clips[0], config.startingClip);
        config.RemoveClip(Clips[0]);
        Assert.Null(config.startingClip);
        // Index 1 is past the end of the now-empty list.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => config.AddClip(Clips[0], 1));
    }

    [Fact]
    public void ReselectingTakesTheClipsEffectorsAndValidateDropsWhatIsGone()
    {
        StudioExportConfig config = OpenAndSelectAll();
        Assert.Equal(new IHardwareEffector[] { Part("Jaw"), Part("Lamp") }, config.selectedEffectors);
        config.RemoveClip(Clips[0]);
        config.ReselectEffectorsForClips();
        Assert.Equal(new IHardwareEffector[] { Part("Lamp") }, config.selectedEffectors);

        config.AddClip(Clips[0]);
        config.idleClip = Clips[1];
        // "Gone" is a Motor that is not in the part depot.
        config.selectedEffectors.Add(new Motor { Name = "Gone" });
        // This removes "Blink" from the studio, leaving "Wave" as Clips[0].
        Clips.RemoveAt(1);

        // Validate drops the removed clip from the list and from the idle slot, and drops "Gone".
        // It still returns true because a clip remains.
        Assert.True(config.Validate());
        Assert.Equal((Clips[0], (BotAnimationClip)null), (config.startingClip, config.idleClip));
        Assert.Equal(new[] { Clips[0] }, config.GetSelectedClips());
        Assert.Equal(new IHardwareEffector[] { Part("Lamp") }, config.selectedEffectors);

        // With no clips left, Validate fails and clears every playback setting.
        Clips.Clear();
        Assert.False(config.Validate());
        Assert.Empty(config.playbackClipSettings);
    }

    [Fact]
    public void ACloneHasItsOwnSettingsForTheSameClipsAndEffectors()
    {
        StudioExportConfig config = OpenAndSelectAll();
        config.idleClip = Clips[1];
        config.GetClipSettings(Clips[1]).analogHigh = 900;

        // The clone shares the clips and effectors but gets its own settings objects and its own
        // effector list, so changes to the clone leave the original untouched.
        StudioExportConfig clone = config.Clone();
        clone.GetClipSettings(Clips[1]).triggerType = StudioExportConfig.PlaybackClipSetting.TriggerType.Analog;
        clone.selectedEffectors.Clear();

        Assert.Equal(StudioExportConfig.PlaybackClipSetting.TriggerType.None, config.GetClipSettings(Clips[1]).triggerType);
        Assert.Equal(900, clone.GetClipSettings(Clips[1]).analogHigh);
        Assert.Equal((config.startingClip, config.idleClip), (clone.startingClip, clone.idleClip));
        Assert.Equal(config.GetSelectedClips(), clone.GetSelectedClips());
        Assert.Equal(2, config.selectedEffectors.Count);
    }
}
