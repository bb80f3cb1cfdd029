using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BotTangoSerial;
using Newtonsoft.Json;

/// <summary>
/// A part's movement over a clip: keyframes of a movement (0..1), joined by curves that ease
/// from each keyframe to the next. The part is saved by name.
/// </summary>
public class DimensionalAnimationTrack : CurvedAnimationTrack
{
    [JsonProperty] public string part = string.Empty;
    [JsonProperty] public List<AnimationKeyframe> keyframes = new List<AnimationKeyframe>();

    private IAnimatableDriver animatableDriver;

    public DimensionalAnimationTrack() { }

    public DimensionalAnimationTrack(BotAnimationClip clip, IAnimatableDriver animatableDriver)
    {
        RebuildAfterDesierialization(clip, animatableDriver);
    }

    /// <summary>
    /// Ties a loaded track to its clip and to the driver of the part it names (null when that part
    /// is missing).
    /// </summary>
    public void RebuildAfterDesierialization(BotAnimationClip clip, IAnimatableDriver animatableDriver)
    {
        this.clip = clip;
        this.animatableDriver = animatableDriver;
    }

    public override IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    public override int GetKeyframeCount()
    {
        lock (keyframes)
        {
            return keyframes.Count;
        }
    }

    /// <summary>
    /// Puts a keyframe on the frame, replacing one already there.
    /// </summary>
    public void SetKeyframe(int frame, float movement)
    {
        lock (keyframes)
        {
            keyframes.RemoveAll(keyframe => keyframe.frame == frame);
            keyframes.Add(new AnimationKeyframe(frame, movement));
        }
    }

    protected List<AnimationKeyframe> GetOrderedKeyframes()
    {
        lock (keyframes)
        {
            return keyframes.OrderBy(keyframe => keyframe.frame).ToList();
        }
    }

    /// <summary>
    /// One curve between each pair of neighbouring keyframes; a lone keyframe gives a zero-length
    /// curve on its frame.
    /// </summary>
    public override List<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action keyframeCallback)
    {
        List<IMovementCurve> curves = new List<IMovementCurve>();
        List<AnimationKeyframe> ordered = GetOrderedKeyframes();
        List<IHardwareEffector> effectors = animatableDriver.GetHardwareEffectors(false);
        for (int i = 0; i < ordered.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            if (i + 1 < ordered.Count || ordered.Count == 1)
            {
                AnimationKeyframe next = ordered[Math.Min(i + 1, ordered.Count - 1)];
                curves.Add(new CurvedDriverMovementCurve(animatableDriver, CurveBetween(ordered[i], next), new List<IHardwareEffector>(effectors)));
            }
            keyframeCallback?.Invoke();
        }
        return curves;
    }

    public override IAnimatableDriverTarget GetTargetForPlaytime(long timeInMS)
    {
        List<AnimationKeyframe> ordered = GetOrderedKeyframes();
        if (ordered.Count == 0)
        {
            return null;
        }

        AnimationKeyframe from = ordered[0];
        AnimationKeyframe to = ordered[0];
        foreach (AnimationKeyframe keyframe in ordered)
        {
            to = keyframe;
            if (AnimationTimeUtils.FrameToMS(keyframe.frame, clip.FPS) > timeInMS)
            {
                break;
            }
            from = keyframe;
        }
        return new MovementDriverTarget(animatableDriver, CurveBetween(from, to).Evaluate(timeInMS, 1f));
    }

    private BezierCurve CurveBetween(AnimationKeyframe from, AnimationKeyframe to)
    {
        return BezierCurve.EaseInOut(new Point(AnimationTimeUtils.FrameToMS(from.frame, clip.FPS), from.movement),
                                     new Point(AnimationTimeUtils.FrameToMS(to.frame, clip.FPS), to.movement));
    }
}
