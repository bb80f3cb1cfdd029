using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;

/// <summary>
/// A track that plays media on a media effector, saved by the media's name, from the frame it
/// starts at for the media's length. Its curves are made fresh on every request and never kept in
/// a clip's curve cache.
/// </summary>
public class MediaAnimationTrack : BotAnimationTrack
{
    [JsonProperty] public string media = string.Empty;
    [JsonProperty] public int frame;

    private IAnimatableDriver animatableDriver;

    /// <summary>
    /// Ties a loaded track to its clip and to the driver of the media it names (null when that
    /// media is missing).
    /// </summary>
    public void RebuildAfterDesierialization(BotAnimationClip clip, IAnimatableDriver animatableDriver)
    {
        this.clip = clip;
        this.animatableDriver = animatableDriver;
    }

    public override IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    /// <summary>
    /// The start of the media is the track's one keyframe.
    /// </summary>
    public override int GetKeyframeCount() => 1;

    public override List<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action keyframeCallback)
    {
        keyframeCallback?.Invoke();
        return new List<IMovementCurve> { GetCurve() };
    }

    public override IAnimatableDriverTarget GetTargetForPlaytime(long timeInMS)
    {
        return GetCurve().GetDriverTargetForPlaybackTimeInMS(timeInMS);
    }

    private MediaDriverMovementCurve GetCurve()
    {
        long startTime = AnimationTimeUtils.FrameToMS(frame, clip.FPS);
        long lengthInMS = ((BotMediaEffector)animatableDriver.GetAnimatable()).lengthInMS;
        return new MediaDriverMovementCurve(animatableDriver, startTime, startTime + lengthInMS, 0, animatableDriver.GetHardwareEffectors(false));
    }
}
