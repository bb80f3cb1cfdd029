/*
 * Wraps two curves for one follower. View calls and the driver go to the animated curve, while
 * times, hardware effectors, hardware requests and playback targets come from the post-processed
 * curve. Edits that change timing, such as trimming and offsetting, are applied to both curves so
 * they stay aligned, and Clone copies each of them.
 */
using System.Collections.Generic;

/// <summary>
/// A follower's curve paired with the curve post-processing made from it: the studio shows the
/// animated (original) motion, the hardware plays the post-processed one, whose times the pair
/// keeps.
/// </summary>
public class PostProcessedMovementCurve : IMovementCurve
{
    private readonly IMovementCurve originalCurve;
    private readonly IMovementCurve postProcessedCurve;

    public PostProcessedMovementCurve(IMovementCurve originalCurve, IMovementCurve postProcessedCurve)
    {
        this.originalCurve = originalCurve;
        this.postProcessedCurve = postProcessedCurve;
    }

    public long GetStartTimeInMS() => postProcessedCurve.GetStartTimeInMS();

    public long GetDurrationInMS() => postProcessedCurve.GetDurrationInMS();

    public IAnimatableDriver GetAnimatableDriver() => originalCurve.GetAnimatableDriver();

    public List<IHardwareEffector> GetHardwareEffectors() => postProcessedCurve.GetHardwareEffectors();

    public bool HasHardwareEffectors() => postProcessedCurve.HasHardwareEffectors();

    public void TryEnqueueHardwareRequests() => postProcessedCurve.TryEnqueueHardwareRequests();

    public void EvaluateForView(long timeInMS) => originalCurve.EvaluateForView(timeInMS);

    public void FinishForView() => originalCurve.FinishForView();

    public void Trim(long startTimeInMS, long endTimeInMS, bool shiftToTrimStart)
    {
        // Both curves get the same bounds. Trimming only one would leave the view and the hardware
        // disagreeing on where the curve starts and ends.
        originalCurve.Trim(startTimeInMS, endTimeInMS, shiftToTrimStart);
        postProcessedCurve.Trim(startTimeInMS, endTimeInMS, shiftToTrimStart);
    }

    public IMovementCurve Clone() => new PostProcessedMovementCurve(originalCurve.Clone(), postProcessedCurve.Clone());

    public void OffsetStartTimeInMS(long offsetInMS)
    {
        originalCurve.OffsetStartTimeInMS(offsetInMS);
        postProcessedCurve.OffsetStartTimeInMS(offsetInMS);
    }

    /// <summary>
    /// Playback targets come from the post-processed curve, so playing the clip follows the blended
    /// motion rather than the animated one.
    /// </summary>
    public IAnimatableDriverTarget GetDriverTargetForPlaybackTimeInMS(long timeInMS) => postProcessedCurve.GetDriverTargetForPlaybackTimeInMS(timeInMS);
}
