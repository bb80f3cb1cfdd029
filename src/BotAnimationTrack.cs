using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// One animatable's lane in a clip. A track whose animatable is no longer in the project has no
/// driver and is not valid.
/// </summary>
public abstract class BotAnimationTrack
{
    protected BotAnimationClip clip;

    public abstract IAnimatableDriver GetAnimatableDriver();

    public abstract int GetKeyframeCount();

    /// <summary>
    /// The track's movement curves in clip time. Stops early (with what it has) once cancelled;
    /// keyframeCallback, when given, runs once per keyframe handled. Safe to call off the frame
    /// thread.
    /// </summary>
    public abstract List<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action keyframeCallback);

    /// <summary>
    /// Where the track puts its animatable at the time, or null when it puts it nowhere then (no
    /// keyframes, or its media not playing).
    /// </summary>
    public abstract IAnimatableDriverTarget GetTargetForPlaytime(long timeInMS);
}
