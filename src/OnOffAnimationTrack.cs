using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// An on/off event's switches over a clip: keyframes as a movement track has, movement 1 for on and
/// 0 for off (nearer to 1 is on). Each keyframe's state holds until the next keyframe.
/// </summary>
public class OnOffAnimationTrack : DimensionalAnimationTrack
{
    /// <summary>
    /// One curve from each keyframe to the next; the last keyframe gives a zero-length curve on its
    /// frame.
    /// </summary>
    public override List<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action keyframeCallback)
    {
        List<IMovementCurve> curves = new List<IMovementCurve>();
        List<AnimationKeyframe> ordered = GetOrderedKeyframes();
        for (int i = 0; i < ordered.Count && !cancellationToken.IsCancellationRequested; i++)
        {
            long endTime = AnimationTimeUtils.FrameToMS(ordered[Math.Min(i + 1, ordered.Count - 1)].frame, clip.FPS);
            curves.Add(new OnOffDriverMovementCurve(GetAnimatableDriver(), AnimationTimeUtils.FrameToMS(ordered[i].frame, clip.FPS), endTime,
                                                    IsOn(ordered[i]), GetAnimatableDriver().GetHardwareEffectors(false)));
            keyframeCallback?.Invoke();
        }
        return curves;
    }

    /// <summary>
    /// The state of the last keyframe at or before the time, or of the first keyframe before it.
    /// </summary>
    public override IAnimatableDriverTarget GetTargetForPlaytime(long timeInMS)
    {
        List<AnimationKeyframe> ordered = GetOrderedKeyframes();
        AnimationKeyframe keyframe = ordered.LastOrDefault(k => AnimationTimeUtils.FrameToMS(k.frame, clip.FPS) <= timeInMS) ?? ordered.FirstOrDefault();
        return keyframe == null ? null : new OnOffDriverTarget(GetAnimatableDriver(), IsOn(keyframe));
    }

    private static bool IsOn(AnimationKeyframe keyframe) => keyframe.movement >= 0.5f;
}
