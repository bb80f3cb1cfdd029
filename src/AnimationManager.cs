using System.Collections.Generic;
using System.Linq;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Holds the project's animation clips and which one is selected, and owns the player. An opened
/// project file lists them under "animations": each with name, FPS, durationInFrames and tracks,
/// a track naming its part and listing keyframes (frame, movement; on/off events switch on at 1 and
/// off at 0), or naming a media and the frame it starts at. The first clip is selected.
/// </summary>
public class AnimationManager : MonoBehaviour, IEventResponder
{
    private static AnimationManager _instance;
    public static AnimationManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<AnimationManager>();
            }
            return _instance;
        }
    }

    public List<BotAnimationClip> animationClips = new List<BotAnimationClip>();
    public BotAnimationClip selectedAnimationClip { get; private set; }
    public readonly AnimationPlayer animationPlayer = new AnimationPlayer();

    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
        foreach (BotAnimationClip clip in animationClips)
        {
            clip.curveCache.Stop();
        }
    }

    /// <summary>
    /// Pauses, selects the clip and moves to the time in it, then records or plays when asked.
    /// </summary>
    public void SelectAnimationClip(BotAnimationClip clip, long timeInMS = 0, bool play = false, bool record = false)
    {
        animationPlayer.RequestPause();
        selectedAnimationClip = clip;
        animationPlayer.SetPlaytime(timeInMS);
        if (record)
        {
            animationPlayer.StartRecord();
        }
        else if (play)
        {
            animationPlayer.StartPlay();
        }
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening || baseEvent is UIEvent_NewProjectLoaded)
        {
            animationPlayer.RequestPause();
            foreach (BotAnimationClip clip in animationClips)
            {
                clip.curveCache.Stop();
            }
            animationClips.Clear();
            SelectAnimationClip(null);
        }
        else if (baseEvent is UIEvent_FileOpened opened && opened.project["animations"] is JArray savedClips)
        {
            foreach (JObject savedClip in savedClips)
            {
                animationClips.Add(ReadClip(savedClip));
            }
            if (animationClips.Count > 0)
            {
                SelectAnimationClip(animationClips[0]);
            }
        }
        else if (baseEvent is UIEvent_AttemptSetPlaytime attempt)
        {
            animationPlayer.HandleAttemptSetPlaytime(attempt);
        }
    }

    /// <summary>
    /// A saved clip; each track is tied to the part it names, and the curve cache starts building.
    /// </summary>
    private static BotAnimationClip ReadClip(JObject savedClip)
    {
        BotAnimationClip clip = savedClip.ToObject<BotAnimationClip>();
        if (savedClip["tracks"] is JArray savedTracks)
        {
            List<Part> parts = PartDepot.Instance.GetAllParts();
            foreach (JObject savedTrack in savedTracks)
            {
                if (savedTrack["media"] != null)
                {
                    MediaAnimationTrack mediaTrack = savedTrack.ToObject<MediaAnimationTrack>();
                    BotMediaEffector media = MediaManager.Instance.GetAllMediaEffectors().FirstOrDefault(m => m.GetName() == mediaTrack.media);
                    if (media == null)
                    {
                        BotTangoSerial.Utils.Log("WARN: animation " + clip.name + " names a missing media " + mediaTrack.media);
                    }
                    mediaTrack.RebuildAfterDesierialization(clip, media?.GetAnimatableDriver());
                    clip.AddTrack(mediaTrack);
                    continue;
                }
                IAnimatable animatable = parts.FirstOrDefault(part => part.Name == (string)savedTrack["part"]) as IAnimatable;
                DimensionalAnimationTrack track = animatable is OnOffEventCaster ? savedTrack.ToObject<OnOffAnimationTrack>() : savedTrack.ToObject<DimensionalAnimationTrack>();
                if (animatable == null)
                {
                    BotTangoSerial.Utils.Log("WARN: animation " + clip.name + " names a missing part " + track.part);
                }
                track.RebuildAfterDesierialization(clip, animatable?.GetAnimatableDriver());
                clip.AddTrack(track);
            }
        }
        clip.curveCache.MarkDirty();
        return clip;
    }
}
