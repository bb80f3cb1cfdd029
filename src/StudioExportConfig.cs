/*
 * Holds everything an export needs: ordered per-clip playback settings with trigger data, the
 * clips to start with and idle on, the effectors to include, the output format and the SD folder.
 * AddClip and RemoveClip keep startingClip pointing at a listed clip, falling back to the first
 * one. Validate prunes clips and effectors that the scene managers no longer hold and repairs the
 * start and idle choices. Clone gives independent settings lists that share the same clip and
 * effector references.
 */
using System.Collections.Generic;
using JalveVio.Bottango.Articulation;
using BotTangoSerial;
using UnityEngine;

public class StudioExportConfig
{
    /// <summary>
    /// One entry per clip in playbackClipSettings; the list order is the clip order everywhere this
    /// class reads it.
    /// </summary>
    public class PlaybackClipSetting
    {
        public enum TriggerType
        {
            None, PinHigh, PinLow, Analog
        }

        public BotAnimationClip clip;
        public TriggerType triggerType = TriggerType.None;
        public int pin;
        public int analogLow;
        public int analogHigh;
        public bool loop;

        public PlaybackClipSetting()
        {

        }

        public PlaybackClipSetting(BotAnimationClip clip)
        {
            this.clip = clip;
        }
    }

    public enum Format
    {
        code,
        sd,
        json
    }

    public List<StudioExportConfig.PlaybackClipSetting> playbackClipSettings = new List<StudioExportConfig.PlaybackClipSetting>();
    public List<IHardwareEffector> selectedEffectors = new List<IHardwareEffector>();

    public BotAnimationClip startingClip;
    public BotAnimationClip idleClip;

    public bool playOnStart = true;
    public bool loopOnStart = true;
    public Format format;

    /// <summary>
    /// The folder an SD card export writes its files into.
    /// </summary>
    public string sdCardFolder;

    //create and return a list of animation clips from the given settings
    public List<BotAnimationClip> GetSelectedClips()
    {
        // Returns one entry per setting, in playback order.
        List<BotAnimationClip> clips = new List<BotAnimationClip>();
        foreach (StudioExportConfig.PlaybackClipSetting setting in playbackClipSettings)
        {
            clips.Add(setting.clip);
        }
        return clips;
    }

    public void AddClip(BotAnimationClip clip, int? index = null)
    {
        // A clip already listed is ignored, but the starting-clip fallback below still runs.
        if (!this.GetSelectedClips().Contains(clip))
        {
            StudioExportConfig.PlaybackClipSetting newClipSetting = new StudioExportConfig.PlaybackClipSetting(clip);

            if (index != null)
            {
                playbackClipSettings.Insert((int)index, newClipSetting);
            }
            else
            {
                playbackClipSettings.Add(newClipSetting);
            }
        }

        // The first listed clip becomes the start only when none is set; for example adding A,
        // then B at index 0, leaves A as the start.
        if (this.startingClip == null && playbackClipSettings.Count > 0)
        {
            this.startingClip = playbackClipSettings[0].clip;
        }
    }

    public void AddClips(List<BotAnimationClip> clips)
    {
        foreach (BotAnimationClip clip in clips)
        {
            AddClip(clip);
        }
    }

    public void RemoveClip(BotAnimationClip clip)
    {
        // Only the first matching setting is removed; AddClip keeps clips unique.
        StudioExportConfig.PlaybackClipSetting settingsToRemove = null;
        foreach (StudioExportConfig.PlaybackClipSetting setting in playbackClipSettings)
        {
            if (setting.clip == clip)
            {
                settingsToRemove = setting;
                break;
            }
        }

        if (settingsToRemove != null)
        {
            playbackClipSettings.Remove(settingsToRemove);
            // idleClip is not changed here; Validate clears it once its clip is gone.
            if (this.startingClip == settingsToRemove.clip)
            {
                startingClip = null;
                if (playbackClipSettings.Count > 0)
                {
                    startingClip = playbackClipSettings[0].clip;
                }
            }
        }
    }

    public bool HasClip(BotAnimationClip clip)
    {
        foreach (StudioExportConfig.PlaybackClipSetting setting in playbackClipSettings)
        {
            if (setting.clip == clip)
            {
                return true;
            }
        }
        return false;
    }

    public StudioExportConfig.PlaybackClipSetting GetClipSettings(BotAnimationClip clip)
    {
        foreach (StudioExportConfig.PlaybackClipSetting setting in playbackClipSettings)
        {
            if (setting.clip == clip)
            {
                return setting;
            }
        }
        return null;
    }



    public StudioExportConfig Clone()
    {
        // Settings are copied field by field so edits to the clone's settings leave this config
        // unchanged; clips and effectors are shared references.
        StudioExportConfig clonedConfig = new StudioExportConfig();
        clonedConfig.playbackClipSettings = new List<StudioExportConfig.PlaybackClipSetting>();

        foreach (StudioExportConfig.PlaybackClipSetting setting in playbackClipSettings)
        {
            StudioExportConfig.PlaybackClipSetting newSetting = new StudioExportConfig.PlaybackClipSetting(setting.clip);
            newSetting.triggerType = setting.triggerType;
            newSetting.loop = setting.loop;
            newSetting.pin = setting.pin;
            newSetting.analogLow = setting.analogLow;
            newSetting.analogHigh = setting.analogHigh;
            clonedConfig.playbackClipSettings.Add(newSetting);
        }

        clonedConfig.selectedEffectors.AddRange(this.selectedEffectors);

        clonedConfig.startingClip = this.startingClip;
        clonedConfig.idleClip = this.idleClip;
        clonedConfig.playOnStart = this.playOnStart;
        clonedConfig.loopOnStart = this.loopOnStart;
        clonedConfig.format = this.format;
        clonedConfig.sdCardFolder = this.sdCardFolder;

        return clonedConfig;
    }

    public void ReselectEffectorsForClips()
    {
        // Replaces the selection with every effector the selected clips drive, grouped by
        // controller, so Dynamixel effectors and ones without a controller are never selected
        // here.
        selectedEffectors = new List<IHardwareEffector>();
        Dictionary<SerialController, List<IHardwareEffector>> controllerToEffectorsDict = StudioExport.GetDriversAndEffectorsForAnimations(this.GetSelectedClips());
        foreach (SerialController controller in controllerToEffectorsDict.Keys)
        {
            foreach (IHardwareEffector effector in controllerToEffectorsDict[controller])
            {
                selectedEffectors.Add(effector);
            }
        }
    }

    /// <summary>
    /// The selected effectors that the selected clips move, by driver in order of first
    /// appearance; a driver with none selected is left out.
    /// </summary>
    public Dictionary<SerialController, List<IHardwareEffector>> GetSelectedEffectorsByDriver()
    {
        Dictionary<SerialController, List<IHardwareEffector>> selectedByDriver = new Dictionary<SerialController, List<IHardwareEffector>>();
        Dictionary<SerialController, List<IHardwareEffector>> controllerToEffectorsDict = StudioExport.GetDriversAndEffectorsForAnimations(this.GetSelectedClips());
        foreach (SerialController controller in controllerToEffectorsDict.Keys)
        {
            // Keeps the order of the controller grouping, not the order of selectedEffectors.
            List<IHardwareEffector> selected = controllerToEffectorsDict[controller].FindAll(selectedEffectors.Contains);
            if (selected.Count > 0)
            {
                selectedByDriver.Add(controller, selected);
            }
        }
        return selectedByDriver;
    }

    public bool Validate()
    {
        // Settings whose clip is no longer in the animation manager are dropped; this config is
        // changed even when the method returns false.
        List<StudioExportConfig.PlaybackClipSetting> clips = new List<StudioExportConfig.PlaybackClipSetting>();
        bool startAssigned = false;
        bool idleAssigned = false;
        foreach (StudioExportConfig.PlaybackClipSetting setting in playbackClipSettings)
        {
            if (AnimationManager.Instance.animationClips.Contains(setting.clip))
            {
                clips.Add(setting);
                if (setting.clip == this.startingClip)
                {
                    startAssigned = true;
                }
                if (setting.clip == this.idleClip)
                {
                    idleAssigned = true;
                }
            }
        }

        playbackClipSettings = clips;

        // With no clips left, start and idle are cleared and validation fails.
        if (playbackClipSettings.Count == 0)
        {
            this.startingClip = null;
            this.idleClip = null;
            return false;
        }

        // If the old start clip was dropped, the first remaining clip takes its place.
        if (!startAssigned)
        {
            this.startingClip = playbackClipSettings[0].clip;
        }

        if (this.startingClip == null)
        {
            return false;
        }

        // The idle clip is kept only while it is still among the remaining clips.
        if (!idleAssigned)
        {
            this.idleClip = null;
        }

        List<IHardwareEffector> effectorsToUse = new List<IHardwareEffector>();
        List<Part> allParts = PartDepot.Instance.GetAllParts();
        // Only effectors still present as parts in PartDepot or as media effectors in MediaManager
        // are kept; any other effector is dropped from the selection.
        foreach (IHardwareEffector effector in selectedEffectors)
        {
            if (effector is EffectorPart && allParts.Contains((effector as EffectorPart)))
            {
                effectorsToUse.Add(effector);
            }
            if (effector is BotMediaEffector && MediaManager.Instance.GetAllMediaEffectors().Contains((effector as BotMediaEffector)))
            {
                effectorsToUse.Add(effector);
            }
        }
        selectedEffectors = effectorsToUse;

        return true;

    }
}
