using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

/// <summary>
/// An animation: its name, frame rate, length in frames and one track per animated part. Its
/// movement curves are kept in a curve cache, rebuilt in the background after each change.
/// </summary>
public class BotAnimationClip
{
    [JsonProperty] public string name = string.Empty;
    /// <summary>
    /// Frames per second; animations are stored at 15 unless the project says otherwise.
    /// </summary>
    [JsonProperty] public int FPS = 15;
    [JsonProperty] public int durationInFrames;

    private readonly List<BotAnimationTrack> tracks = new List<BotAnimationTrack>();

    [JsonIgnore] public readonly BotAnimationClipCurveCache curveCache;

    public BotAnimationClip()
    {
        curveCache = new BotAnimationClipCurveCache(this);
    }

    public long DurationInMS => AnimationTimeUtils.FrameToMS(durationInFrames, FPS);

    public void AddTrack(BotAnimationTrack track)
    {
        lock (tracks)
        {
            tracks.Add(track);
        }
    }

    /// <summary>
    /// The tracks whose animatable is still in the project. Safe to call off the frame thread.
    /// </summary>
    public List<BotAnimationTrack> GetValidTracks()
    {
        lock (tracks)
        {
            return tracks.Where(track => track.GetAnimatableDriver() != null).ToList();
        }
    }

    /// <summary>
    /// Where each valid track with keyframes puts its animatable at the time.
    /// </summary>
    public List<IAnimatableDriverTarget> GetTargetsForPlaytime(long timeInMS)
    {
        return GetValidTracks().Select(track => track.GetTargetForPlaytime(timeInMS)).Where(target => target != null).ToList();
    }

    /// <summary>
    /// Every curve of the clip, in copies the caller may change: from the cache once it is built,
    /// otherwise made from the tracks now.
    /// </summary>
    public List<IMovementCurve> GetAllCurvesSync()
    {
        List<IMovementCurve> cached = curveCache.Complete ? curveCache.GetCachedCurves() : null;
        if (cached != null)
        {
            return cached;
        }

        List<IMovementCurve> curves = new List<IMovementCurve>();
        foreach (BotAnimationTrack track in GetValidTracks())
        {
            curves.AddRange(track.GetAllCurves(CancellationToken.None, null));
        }
        return curves;
    }
}
