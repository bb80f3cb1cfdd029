/*
 * Rewrites a follower's movement curves by sampling them against a leader's curves and passing
 * each pair of targets through a post-process function. The follower is padded at the start when
 * the leader starts earlier, and the leader is padded at the end when the follower ends later;
 * these pads are inserted into the caller's lists. Each follower curve is paired with the leader
 * pieces covering it, sampled at a fixed rate, and new curves are fitted to the samples. The
 * fitted curves are then split at follower boundaries so each result wraps one follower piece with
 * its processed counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static public class MovementPostProcessorHelper
{
    /// <summary>
    /// Splits follower and leader curves into smaller segments and calls the post-process function for each segment
    /// <para/>
    /// It's the caller's responsibility to make sure that the follower and leader curves both have non-overlapping times that cover the entire range of ALL follower and leader curve start times and durations.
    /// </summary>
    static public List<IMovementCurve> ExecutePostProcess(IMovementPostProcessor postProcessor,
        List<IMovementCurve> followerCurves,
        List<IMovementCurve> leaderCurves,
        Func<IAnimatableDriverTarget, IAnimatableDriverTarget, IAnimatableDriverTarget> postProcessFunction,
        float curveFitError = 0.01f,
        int samplesPerSecond = 60)
    {
        // A non-executable processor returns the same follower list unchanged, with a warning.
        if (!postProcessor.Executable)
        {
            Debug.LogWarning(postProcessor.GetType().Name + " is not executable (missing or invalid Motor?).");
            return followerCurves;
        }

        // Both lists must be non-empty, since First and Last throw on empty lists, and in start
        // order, since their ends stand for the overall range.
        long followerEnd = followerCurves.Last().GetStartTimeInMS() + followerCurves.Last().GetDurrationInMS();
        long leaderEnd = leaderCurves.Last().GetStartTimeInMS() + leaderCurves.Last().GetDurrationInMS();
        long leaderStart = leaderCurves.First().GetStartTimeInMS();
        long followerStart = followerCurves.First().GetStartTimeInMS();

        //Add padding to leader or follower if one goes longer than the other
        if (followerStart > leaderStart)
        {
            // Example: a leader starting at 0 and a follower starting at 200 at value 0.4 insert a
            // flat 0.4 curve from 0 to 200. A target that is not a movement target falls back to
            // 0.
            float startingValue = (followerCurves.First().GetDriverTargetForPlaybackTimeInMS(followerStart) as MovementDriverTarget)?.targetMovement ?? 0;
            BezierCurve followerPadding = new BezierCurve(new BotTangoSerial.Point(leaderStart, startingValue),
                                                          new BotTangoSerial.Point(followerStart, startingValue));
            followerCurves.Insert(0, new CurvedDriverMovementCurve(followerCurves[0].GetAnimatableDriver(),
                                                                   followerPadding,
                                                                   followerCurves[0].GetHardwareEffectors()));
        }

        if (leaderEnd < followerEnd)
        {
            // The leader is held at its last value until the follower ends, so every follower
            // sample time has a leader target.
            float endingValue = (leaderCurves.Last().GetDriverTargetForPlaybackTimeInMS(leaderEnd) as MovementDriverTarget)?.targetMovement ?? 0;
            BezierCurve leaderPadding = new BezierCurve(new BotTangoSerial.Point(leaderEnd, endingValue),
                                                        new BotTangoSerial.Point(followerEnd, endingValue));
            leaderCurves.Add(new CurvedDriverMovementCurve(postProcessor.Leader.GetAnimatableDriver(),
                                                           leaderPadding,
                                                           leaderCurves.Last().GetHardwareEffectors()));
        }

        // Pair curves together

        List<FollowerLeaderCurveData> curveData = PairFollowerAndLeaderCurves(followerCurves, leaderCurves);

        // Generate samples from paired curves

        List<CurveGenerationSample> samples = new List<CurveGenerationSample>();

        long minStart = followerCurves.Min(fc => fc.GetStartTimeInMS());
        // After padding, the follower starts no later than the leader, so with lists in start
        // order this is the follower's first start.
        long currTimeMs = Math.Min(minStart, leaderCurves.Min(lc => lc.GetStartTimeInMS()));

        IAnimatableDriverTarget lastTarget = null;

        // currTimeMs carries over between follower curves, so a shared boundary time is sampled
        // once, by the earlier curve.
        foreach (var curveRelationship in curveData)
        {
            long followerEndTimeMs = curveRelationship.followerCurve.GetStartTimeInMS() + curveRelationship.followerCurve.GetDurrationInMS();

            while (currTimeMs <= followerEndTimeMs)
            {
                lastTarget = curveRelationship.followerCurve.GetDriverTargetForPlaybackTimeInMS(currTimeMs);
                IAnimatableDriverTarget leaderTarget = FindLeaderTargetAtTime(curveRelationship.leaderCurves, currTimeMs);

                // A sample time that no paired leader piece covers is treated as fatal.
                if (leaderTarget == null)
                {
                    Debug.LogError("Failed to match leader curve to follower in post-processing.");
                    throw new Exception("Unmatchable follower/leader curve sample.");
                }

                IAnimatableDriverTarget postProcessed = postProcessFunction(lastTarget, leaderTarget);
                samples.Add(new CurveGenerationSample(currTimeMs, postProcessed));

                // Integer division, so samplesPerSecond must be between 1 and 1000 for a positive
                // step. Example: at 60 per second the step is 16 ms; a curve ending at 40 is
                // sampled at 0, 16, 32 and then exactly at 40.
                long sampleSkipMs = 1000 / samplesPerSecond;

                // If we'll skip over the end of the curve, just land on it.
                if (currTimeMs < followerEndTimeMs && currTimeMs + sampleSkipMs > followerEndTimeMs)
                {
                    currTimeMs = followerEndTimeMs;
                }
                else
                {
                    currTimeMs += sampleSkipMs;
                }
            }
        }

        // Make post-processed curves

        if (samples.Count == 0)
        {
            return new List<IMovementCurve>();
        }
        else if (samples.Count == 1)
        {
            // A single sample cannot be curve-fitted, so a zero-length curve pair at that time is
            // built instead.
            return SingleSampleToCurves(samples, lastTarget, followerCurves[0]);
        }
        else
        {
            SamplesToMovementCurveGenerator curveGenerator = new SamplesToMovementCurveGenerator(samples);
            // curveFitError sets the fit tolerance; the fitted curves ignore follower boundaries
            // until TrimAndRebuildCurves splits them.
            List<IMovementCurve> postProcessedCurves = curveGenerator.ConvertSamplesToCurves(curveFitError);
            return TrimAndRebuildCurves(followerCurves, postProcessedCurves);
        }
    }

    /// <summary>
    /// One follower curve and the leader pieces, clipped to its span, that cover it.
    /// </summary>
    private class FollowerLeaderCurveData
    {
        public IMovementCurve followerCurve;
        public List<IMovementCurve> leaderCurves;
    }

    /// <summary>
    /// Walks the leader list once with a shared index. A leader curve that runs past a follower's
    /// end is not consumed, so the next follower picks up its remainder. Example: followers 0–500
    /// and 500–1000 against one leader 0–1000 give the leader trimmed to 0–500, then to 500–1000.
    /// </summary>
    private static List<FollowerLeaderCurveData> PairFollowerAndLeaderCurves(List<IMovementCurve> followerCurves, List<IMovementCurve> leaderCurves)
    {
        List<FollowerLeaderCurveData> result = new List<FollowerLeaderCurveData>(followerCurves.Count + leaderCurves.Count);
        int nextLeaderIndex = 0;
        foreach (IMovementCurve fc in followerCurves)
        {
            FollowerLeaderCurveData curveData = new FollowerLeaderCurveData()
            {
                followerCurve = fc,
                leaderCurves = new List<IMovementCurve>()
            };

            long followerStart = fc.GetStartTimeInMS();
            long followerEnd = followerStart + fc.GetDurrationInMS();
            long currTime = followerStart;
            // Runs at least once, so even a zero-length follower curve gets one leader piece.
            while (currTime < followerEnd || curveData.leaderCurves.Count == 0)
            {
                if (nextLeaderIndex >= leaderCurves.Count)
                {
                    Debug.LogError("Leader curves ran out before we could pair them all.");
                    break;
                }

                IMovementCurve lc = leaderCurves[nextLeaderIndex];
                long leaderStart = lc.GetStartTimeInMS();
                long leaderEnd = leaderStart + lc.GetDurrationInMS();

                // Only the clone is trimmed, so the caller's leader curves stay unchanged.
                if (leaderStart <= currTime || leaderEnd > followerEnd)
                {
                    // Only if needed, clone curves because we are going to modify the start and end, to only consider parts within the tangle (& allow for a known start point that may not be a direct reference to a curve's start or end points)
                    lc = lc.Clone();
                    if (leaderStart < currTime || leaderEnd > followerEnd)
                    {
                        lc.Trim(currTime, followerEnd, false);
                    }
                }

                if (leaderEnd <= followerEnd)
                {
                    ++nextLeaderIndex;
                }

                // Moves to the untrimmed leader end, which ends the loop once a leader reaches
                // past the follower's end.
                currTime = leaderEnd;
                curveData.leaderCurves.Add(lc);
            }

            result.Add(curveData);
        }

        return result;
    }

    /// <summary>
    /// Returns the target from the first piece whose closed range holds the time, so at a shared
    /// boundary the earlier piece wins; null when none covers it.
    /// </summary>
    private static IAnimatableDriverTarget FindLeaderTargetAtTime(List<IMovementCurve> leaderCurves, long timeInMs)
    {
        foreach (IMovementCurve curve in leaderCurves)
        {
            long start = curve.GetStartTimeInMS();
            long end = start + curve.GetDurrationInMS();
            if (start <= timeInMs && end >= timeInMs)
            {
                return curve.GetDriverTargetForPlaybackTimeInMS(timeInMs);
            }
        }

        return null;
    }

    /// <summary>
    /// Wraps a zero-length curve at the raw follower value and a zero-length curve at the processed
    /// value into one PostProcessedMovementCurve; non-movement targets fall back to 0.
    /// </summary>
    private static List<IMovementCurve> SingleSampleToCurves(List<CurveGenerationSample> samples, IAnimatableDriverTarget rawFollowerTarget, IMovementCurve originalFollowerCurve)
    {
        float followerMovement = (rawFollowerTarget as MovementDriverTarget)?.targetMovement ?? 0;
        long sampleStartMs = samples[0].timeInMS;
        BezierCurve followerCurve = new BezierCurve(new BotTangoSerial.Point(sampleStartMs, followerMovement),
                                                    new BotTangoSerial.Point(sampleStartMs, followerMovement));
        CurvedDriverMovementCurve followerMovementCurve = new CurvedDriverMovementCurve(originalFollowerCurve.GetAnimatableDriver(),
                                                                                        followerCurve,
                                                                                        originalFollowerCurve.GetHardwareEffectors());

        float postProcessedMovement = (samples[0].driverTarget as MovementDriverTarget)?.targetMovement ?? 0;
        BezierCurve postProcessedCurve = new BezierCurve(new BotTangoSerial.Point(sampleStartMs, postProcessedMovement),
                                                         new BotTangoSerial.Point(sampleStartMs, postProcessedMovement));
        CurvedDriverMovementCurve postProcessedMovementCurve = new CurvedDriverMovementCurve(originalFollowerCurve.GetAnimatableDriver(),
                                                                                             postProcessedCurve,
                                                                                             originalFollowerCurve.GetHardwareEffectors());

        return new List<IMovementCurve>()
        {
            new PostProcessedMovementCurve(followerMovementCurve, postProcessedMovementCurve),
        };
    }

    /// <summary>
    /// Splits each fitted curve wherever the follower curves change and pairs each slice with its
    /// follower piece, advancing one follower index across all fitted curves. Example: a fitted
    /// curve 0–1000 over followers 0–400 and 400–1000 yields slices 0–400 and 400–1000.
    /// </summary>
    private static List<IMovementCurve> TrimAndRebuildCurves(List<IMovementCurve> followerCurves, List<IMovementCurve> postProcessedCurves)
    {
        List<IMovementCurve> result = new List<IMovementCurve>(followerCurves.Count);
        int fcIndex = 0;
        foreach (IMovementCurve ppc in postProcessedCurves)
        {
            IMovementCurve ppcToUse = ppc.Clone();

            long ppcStart = ppc.GetStartTimeInMS();
            long ppcEnd = ppcStart + ppc.GetDurrationInMS();
            long currentTime = ppcStart;

            bool used = false;

            while (!used && currentTime <= ppcEnd)
            {
                if (fcIndex >= followerCurves.Count)
                {
                    // Should never hit this, but just in case.
                    break;
                }

                IMovementCurve currentFc = followerCurves[fcIndex];
                long fcStart = currentFc.GetStartTimeInMS();
                long fcEnd = fcStart + currentFc.GetDurrationInMS();

                // We should never be here if currentFc ends before currentTime, since currentTime starts at our candidate curve start, which is ON our current follower curve, and advances.
                // Good to have this here to avoid infinite loop if something strange happens, though
                while (fcEnd < ppcStart)
                {
                    ++fcIndex;
                    if (fcIndex >= followerCurves.Count)
                    {
                        // Should never hit this, but just in case.
                        break;
                    }

                    currentFc = followerCurves[fcIndex];
                    fcStart = currentFc.GetStartTimeInMS();
                    fcEnd = fcStart + currentFc.GetDurrationInMS();
                }

                if (fcIndex >= followerCurves.Count)
                {
                    // Should never hit this, but just in case.
                    break;
                }

                // Only clone if the trimming would modify the curve (should typically only be the case for curves fully contained in the postProcessor, unless we choose to stretch follower curves rather than process only down to the last one)
                if (fcStart < currentTime || fcEnd > ppcEnd)
                {
                    // The follower clone is cut to the current slice, and fcEnd is capped so the
                    // processed slice never runs past the fitted curve.
                    currentFc = currentFc.Clone();
                    currentFc.Trim(currentTime, ppcEnd, false);

                    if (fcEnd > ppcEnd)
                    {
                        fcEnd = ppcEnd;
                    }
                }

                ppcToUse.Trim(currentTime, fcEnd, false);
                result.Add(new PostProcessedMovementCurve(currentFc, ppcToUse));

                currentTime = fcEnd;
                used = currentTime >= ppcEnd;

                // When the follower ends before the fitted curve, the next follower is taken and a
                // fresh clone of the fitted curve is cut from the new current time.
                if (currentTime < ppcEnd)
                {
                    ++fcIndex;
                    if (fcIndex < followerCurves.Count)
                    {
                        ppcToUse = ppc.Clone();
                        ppcToUse.Trim(currentTime, ppcEnd, false);
                    }
                }
            }
        }

        return result;
    }
}
