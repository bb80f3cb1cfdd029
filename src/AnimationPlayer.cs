using System.Collections.Generic;
using System.Linq;
using JalveVio.Bottango.Articulation;

/// <summary>
/// Plays the selected clip from the current play time by handing its curves to the movement
/// manager, which reports the time back as the clip plays. Recording plays the same way and
/// writes the values live inputs give meanwhile into the clip's keyframes.
/// </summary>
public class AnimationPlayer
{
    public bool Playing { get; private set; }
    public bool Recording { get; private set; }

    private long currentPlaytimeInMS;
    private MovementManager.MovementSequence playingSequence;

    public long GetCurrentPlaytime() => currentPlaytimeInMS;

    public void StartPlay()
    {
        Play(false);
    }

    public void StartRecord()
    {
        Play(true);
    }

    /// <summary>
    /// Stops playing (or recording) where it is; the play time stays there.
    /// </summary>
    public void RequestPause()
    {
        if (Playing)
        {
            MovementManager.Instance.Stop();
        }
    }

    /// <summary>
    /// Moves the play time (kept within the selected clip) and shows the clip's pose there.
    /// Playback is paused first.
    /// </summary>
    public void SetPlaytime(long timeInMS)
    {
        RequestPause();
        BotAnimationClip clip = AnimationManager.Instance.selectedAnimationClip;
        if (clip == null)
        {
            currentPlaytimeInMS = 0;
            return;
        }

        currentPlaytimeInMS = System.Math.Clamp(timeInMS, 0, clip.DurationInMS);
        foreach (IAnimatableDriverTarget target in clip.GetTargetsForPlaytime(currentPlaytimeInMS))
        {
            target.GetAnimatableDriver().SetCurrentTarget(target);
        }
    }

    /// <summary>
    /// Sets the play time as the event asks (in ms, or as a frame of the selected clip), then
    /// records or plays from there when it says so.
    /// </summary>
    public void HandleAttemptSetPlaytime(UIEvent_AttemptSetPlaytime attempt)
    {
        BotAnimationClip clip = AnimationManager.Instance.selectedAnimationClip;
        long timeInMS = attempt.timeIsInMS || clip == null ? attempt.playtime : AnimationTimeUtils.FrameToMS((int)attempt.playtime, clip.FPS);
        SetPlaytime(timeInMS);
        if (attempt.recordOnComplete)
        {
            StartRecord();
        }
        else if (attempt.playOnComplete)
        {
            StartPlay();
        }
    }

    /// <summary>
    /// A live input moved a part: it is shown there and, while recording, keyed on the current
    /// frame of its track (a new track when the clip has none for it).
    /// </summary>
    public void ReceiveLiveInput(MovementDriverTarget target)
    {
        IAnimatableDriver driver = target.GetAnimatableDriver();
        driver.SetCurrentTarget(target);
        if (!Recording)
        {
            return;
        }

        BotAnimationClip clip = AnimationManager.Instance.selectedAnimationClip;
        DimensionalAnimationTrack track = clip.GetValidTracks().OfType<DimensionalAnimationTrack>().FirstOrDefault(t => t.GetAnimatableDriver() == driver);
        if (track == null)
        {
            track = new DimensionalAnimationTrack(clip, driver);
            track.part = (driver.GetAnimatable() as Part)?.Name ?? string.Empty;
            clip.AddTrack(track);
        }
        track.SetKeyframe(AnimationTimeUtils.MSToFrame(currentPlaytimeInMS, clip.FPS), target.targetMovement);
    }

    /// <summary>
    /// Plays from the current play time (from the start when at the end): each curve is cut to
    /// what is left of it and moved so the play time is time 0.
    /// </summary>
    private void Play(bool record)
    {
        BotAnimationClip clip = AnimationManager.Instance.selectedAnimationClip;
        if (Playing || clip == null)
        {
            return;
        }
        if (currentPlaytimeInMS >= clip.DurationInMS)
        {
            currentPlaytimeInMS = 0;
        }

        long startTimeInMS = currentPlaytimeInMS;
        List<IMovementCurve> curves = new List<IMovementCurve>();
        foreach (IMovementCurve curve in clip.GetAllCurvesSync())
        {
            if (curve.GetStartTimeInMS() + curve.GetDurrationInMS() >= startTimeInMS)
            {
                curve.Trim(startTimeInMS, clip.DurationInMS, true);
                curves.Add(curve);
            }
        }

        MovementManager.MovementSequence sequence = null;
        sequence = new MovementManager.MovementSequence(curves,
            finished => OnSequenceComplete(sequence, clip, finished),
            elapsedInMS => OnSequenceUpdate(sequence, startTimeInMS + elapsedInMS),
            clip.DurationInMS - startTimeInMS);
        playingSequence = sequence;
        Playing = true;
        Recording = record;
        MovementManager.Instance.Move(sequence, MovementManager.MergeType.ReplaceSequenceAndIgnoreExistingCurves);
    }

    private void OnSequenceUpdate(MovementManager.MovementSequence sequence, long playtimeInMS)
    {
        if (sequence == playingSequence)
        {
            currentPlaytimeInMS = playtimeInMS;
        }
    }

    /// <summary>
    /// The sequence ended, paused or was replaced. A finished recording has its clip's curves
    /// rebuilt.
    /// </summary>
    private void OnSequenceComplete(MovementManager.MovementSequence sequence, BotAnimationClip clip, bool finished)
    {
        if (sequence != playingSequence)
        {
            return;
        }
        playingSequence = null;
        Playing = false;
        if (Recording)
        {
            Recording = false;
            clip.curveCache.MarkDirty();
        }
    }
}
