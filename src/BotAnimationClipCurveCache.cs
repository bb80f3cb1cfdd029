/*
 * Builds the movement curves of a clip's non-media tracks on a background thread and hands out
 * clones of them. MarkDirty cancels any running build, clears the cache and starts a new thread,
 * unless Stop has run. Stop cancels and permanently blocks further builds. A build reports
 * progress through the keyframes of dimensional tracks, and publishes its list under a lock only
 * if it was not cancelled. GetCachedCurves clones that list and appends media-track curves, which
 * are built fresh on every call and never cached.
 */
using System.Collections.Generic;
using System.Threading;
using JalveVio.Bottango.Articulation;
using UnityEngine;

public class BotAnimationClipCurveCache
{
    private BotAnimationClip clip;

    private List<IMovementCurve> cachedCurves;

    private Thread cacheThread;
    private CancellationTokenSource cancelTokeSource;

    /// <summary>
    /// Set only by Stop and never cleared here, so after Stop a MarkDirty call clears the cache but
    /// starts no build.
    /// </summary>
    private bool stopped;

    /// <summary>
    /// A fraction from 0 to 1, written by the build thread while other threads may read it.
    /// </summary>
    public float preCacheProgress { get; private set; }

    public BotAnimationClipCurveCache(BotAnimationClip clip)
    {
        this.clip = clip;
    }

    public void MarkDirty()
    {
        if (cancelTokeSource != null)
        {
            cancelTokeSource.Cancel();
        }

        // Clearing after the cancel, under the lock a build publishes with, makes Complete false
        // right away, so stale curves are never handed out while the rebuild runs.
        lock (this) cachedCurves = null;

        if(stopped)
        {
            return;
        }

        cancelTokeSource = new CancellationTokenSource();
        CancellationToken token = cancelTokeSource.Token;
        // The thread captures its own token, so replacing cancelTokeSource on a later MarkDirty
        // cannot un-cancel an older build.
        cacheThread = new Thread(() => { CacheCurves(token); });
        cacheThread.Start();
    }

    public bool Complete
    {        
        // True only after a build that was not cancelled has published its list, and false again
        // after MarkDirty or Stop.
        get { return cachedCurves != null; }
    }

    public List<IMovementCurve> GetCachedCurves()
    {        
        if (cachedCurves != null)
        {
            List<IMovementCurve> animationCurves = new List<IMovementCurve>();
            foreach (var curve in cachedCurves)
            {
                animationCurves.Add(curve.Clone());
            }

            foreach (var track in clip.GetValidTracks())
            {
                if(track is MediaAnimationTrack)
                {
                    // Media curves are built on the calling thread with no cancellation and no
                    // progress callback, so they reflect the track at call time.
                    foreach (var curve in track.GetAllCurves(CancellationToken.None, null))
                    {
                        animationCurves.Add(curve.Clone());
                    }
                }
            }
            
            return animationCurves;
        }
        else
        {
            Debug.LogWarning("Attempting to get cached curves from an incomplete cache");
            return null;
        }
    }

    public void Stop()
    {
        if (cancelTokeSource != null)
        {
            cancelTokeSource.Cancel();
        }
        lock (this) cachedCurves = null;
        cancelTokeSource = null;
        cacheThread = null;
        stopped = true;
    }

    private void CacheCurves(CancellationToken cancellationToken)
    {
        // The first pass only counts keyframes so that progress has a denominator before any
        // curves are built.
        preCacheProgress = 0;
        int numKeyframes = 0;
        int keyframeProgress = 0;

        foreach (var track in clip.GetValidTracks())
        {
            if(track is DimensionalAnimationTrack)
            {
                numKeyframes += track.GetKeyframeCount();
            }
        }

        // With tracks of 3 and 5 keyframes, numKeyframes is 8 and four callbacks give 0.5. Extra
        // callbacks are capped at 1, and with zero keyframes progress stays at 0.
        System.Action callBack = () =>
        {
            keyframeProgress++;
            if (numKeyframes > 0)
            {
                preCacheProgress = (float)keyframeProgress / numKeyframes;
                if (preCacheProgress > 1f)
                    preCacheProgress = 1f;
            }
        };      

        List<IMovementCurve> animationCurves = new List<IMovementCurve>();
        foreach (var track in clip.GetValidTracks())
        {
            if (!(track is MediaAnimationTrack))
            {
                // Only dimensional tracks get the callback, matching the tracks counted in the
                // first pass.
                System.Action keyframeCallback = null;
                if (track is DimensionalAnimationTrack)
                {
                    keyframeCallback = callBack;
                }

                animationCurves.AddRange(track.GetAllCurves(cancellationToken, keyframeCallback));

                // Checked after each track, so a cancelled build stops between tracks and drops
                // what it built.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }
        }

        // Checked again, under the lock, so that a cancellation during or after the last track
        // never publishes a partial or stale list.
        lock (this)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            cachedCurves = animationCurves;
        }
    }
}
