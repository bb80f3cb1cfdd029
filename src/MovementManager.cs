/*
 * Plays timed movement sequences. A scene-wide MovementManager holds at most one in-progress
 * MovementSequence, starts it, and advances it every frame from the serial clock. When a new
 * sequence arrives, the running one is replaced, carried over or merged into. A MovementSequence
 * groups its curves per driver in start-time order and adds leader/follower post-processed curves
 * when it is built. On Start it queues each curve's hardware requests between BeginModifyCurveSet
 * and EndModifyCurveSet on every serial controller involved. File-opening events block new moves
 * until a project or file has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveVio.Core.Events;
using JalveVio.Bottango.UI;
using UnityEngine;
using BotTangoSerial;

public class MovementManager : MonoBehaviour, IEventResponder
{
    /// <summary>
    /// True while a file is being opened, so Move ignores new sequences; cleared when a new project
    /// is loaded or a file is opened.
    /// </summary>
    private bool block;
    private static MovementManager _instance;
    /// <summary>
    /// Looks up the scene's MovementManager on first use and caches it; this is null while none
    /// exists in the scene.
    /// </summary>
    public static MovementManager Instance
    {
        get
        {
            if (_instance == null)
                _instance = FindObjectOfType<MovementManager>();

            return _instance;
        }
    }

    /// <summary>
    /// Registers on Awake so HandleEvent receives file events; OnDestroy unregisters only while the
    /// events manager still exists.
    /// </summary>
    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
            EventsManager.Instance.RegisterResponder(this, false);
    }

    /// <summary>
    /// The sequence currently playing, or null; Move sets it, and both Stop here and
    /// MovementSequence.Stop clear it.
    /// </summary>
    public MovementSequence inProgressSequence { get; private set; }

    /// <summary>
    /// Chooses how Move treats a sequence that is already playing; with nothing playing, all three
    /// values simply start the new sequence.
    /// </summary>
    public enum MergeType
    {
        ReplaceSequenceAndIgnoreExistingCurves = 0,
        CreateNewSequenceAndKeepIncompleteCurves = 1,
        MergeNewCurvesIntoExistingSequence = 2,
    }

    public void Move(MovementSequence movementSequence, MergeType mergeType)
    {
        // Every request is dropped while a file is opening, whatever the merge type.
        if (block)
            return;

        if (inProgressSequence != null)
        {
            // Replace: hardware movement halts and the old sequence's onComplete fires with
            // whether it had reached its duration; the old sequence's Stop is not called, and it
            // is overwritten below.
            if (mergeType == MergeType.ReplaceSequenceAndIgnoreExistingCurves)
            {
                SerialCommsManager.Instance.StopAllMovement();
                if (inProgressSequence.onComplete != null)
                    inProgressSequence.onComplete(inProgressSequence.IsComplete());
            }
            else if (mergeType == MergeType.CreateNewSequenceAndKeepIncompleteCurves)
            {
                SerialCommsManager.Instance.StopAllMovement();

                //Find curves we will need to keep track before replacing in progress
                List<IMovementCurve> danglingCurves = new List<IMovementCurve>();
                // Only an unfinished sequence still has running curves; TrimForMerge cuts them at
                // the current time so the new sequence can carry them on.
                if (!inProgressSequence.IsComplete())
                    danglingCurves = inProgressSequence.TrimForMerge();

                //Add old sequences callbacks
                movementSequence.onComplete += inProgressSequence.onComplete;
                // Both callbacks are combined with +=, so the new sequence's own handlers run
                // first and the old sequence's handlers run after them.
                movementSequence.onUpdate += inProgressSequence.onUpdate;

                //Merge 
                movementSequence.MergeWithDanglingCurves(danglingCurves);
            }
            else if (mergeType == MergeType.MergeNewCurvesIntoExistingSequence)
            {
                // Merge: the new curves are folded into the running sequence, which keeps its own
                // clock; the new sequence object itself is never started.
                inProgressSequence.MergeWithMovementSequence(movementSequence);
                return;
            }
        }

        // Reached for Replace, for CreateNew, and when nothing was playing; Start queues the
        // hardware requests and takes the current serial time as time zero.
        inProgressSequence = movementSequence;
        inProgressSequence.Start(this);
    }

    /// <summary>
    /// Called by Unity each frame; the sequence reads the serial clock itself, so the frame rate
    /// only sets how often the view and onUpdate are refreshed.
    /// </summary>
    public void Update()
    {
        if (inProgressSequence != null)
            inProgressSequence.Update();
    }

    /// <summary>
    /// Halts hardware, then clears inProgressSequence before calling the sequence's Stop. That Stop
    /// clears it again and raises onComplete, which receives false unless the duration had already
    /// been reached.
    /// </summary>
    public void Stop()
    {
        if (inProgressSequence != null)
        {
            SerialCommsManager.Instance.StopAllMovement();
            MovementSequence temp = inProgressSequence;
            inProgressSequence = null;
            temp.Stop();
        }
    }

    /// <summary>
    /// Before a file opens, playback stops and further moves are blocked; a new project or an
    /// opened file lifts the block. Other events are ignored.
    /// </summary>
    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening)
        {
            Stop();
            block = true;
        }
        else if (baseEvent is UIEvent_NewProjectLoaded || baseEvent is UIEvent_FileOpened)
        {
            block = false;
        }
    }

    public class MovementSequence
    {
        /// <summary>
        /// Flat list of every curve to play, post-processed ones included; it drives hardware
        /// queueing, trimming for merges and controller lookup.
        /// </summary>
        public List<IMovementCurve> curvesToPlay;
        /// <summary>
        /// Each driver's curves sorted by start time; GetCurvesForTimeInMs depends on this order to
        /// find the active curve.
        /// </summary>
        private Dictionary<IAnimatableDriver, List<IMovementCurve>> driversToCurvesInOrder;
        public Action<bool> onComplete;
        /// <summary>
        /// Receives the elapsed milliseconds after each Update, already clamped to the duration.
        /// </summary>
        public Action<long> onUpdate;

        /// <summary>
        /// Latest curve end (start plus duration) across all curves, raised to at least the
        /// constructor's minimum; Start and merges can raise it further.
        /// </summary>
        private long durationInMS = 0;
        private long currentTimeInMS = 0;
        /// <summary>
        /// Serial clock reading taken at Start; elapsed time is measured from it.
        /// </summary>
        private long startSerialTime = 0;
        private MovementManager movementManager;

        /// <summary>
        /// Builds the per-driver index and the duration, then applies leader/follower
        /// post-processing. Example: one driver's curves ending at 300 ms and 800 ms with a 1000 ms
        /// minimum give a 1000 ms duration.
        /// </summary>
        public MovementSequence(List<IMovementCurve> curvesToPlay, Action<bool> onComplete, Action<long> onUpdate, long minimumDurationInMS)
        {
            this.curvesToPlay = curvesToPlay;
            this.onComplete = onComplete;
            this.onUpdate = onUpdate;

            driversToCurvesInOrder = new Dictionary<IAnimatableDriver, List<IMovementCurve>>();

            foreach (IMovementCurve curveToPlay in curvesToPlay)
            {
                if (durationInMS < curveToPlay.GetStartTimeInMS() + curveToPlay.GetDurrationInMS())
                    durationInMS = curveToPlay.GetStartTimeInMS() + curveToPlay.GetDurrationInMS();

                if (!driversToCurvesInOrder.ContainsKey(curveToPlay.GetAnimatableDriver()))
                    driversToCurvesInOrder.Add(curveToPlay.GetAnimatableDriver(), new List<IMovementCurve>());

                driversToCurvesInOrder[curveToPlay.GetAnimatableDriver()].Add(curveToPlay);
            }

            // Keys are copied to a list so the dictionary entries can be reassigned inside the
            // loop.
            List<IAnimatableDriver> driversInMovement = driversToCurvesInOrder.Keys.ToList();

            foreach (var driver in driversInMovement)
            {
                // OrderBy is a stable sort, so curves with equal start times keep their input
                // order.
                driversToCurvesInOrder[driver] = driversToCurvesInOrder[driver].OrderBy(o => o.GetStartTimeInMS()).ToList();
            }

            if (durationInMS < minimumDurationInMS)
                durationInMS = minimumDurationInMS;

            // Results from both post-processing passes are collected here and are applied only
            // after both passes have run. Leader results are keyed by the follower's driver,
            // because they become new curves for that follower.
            Dictionary<IAnimatableDriver, List<IMovementCurve>> leaderTerminationsToAdd = new Dictionary<IAnimatableDriver, List<IMovementCurve>>();
            Dictionary<IAnimatableDriver, List<IMovementCurve>> followerReplacementsToAdd = new Dictionary<IAnimatableDriver, List<IMovementCurve>>();

            foreach (var driver in driversInMovement)
            {
                // For each moving leader effector, every post processor it leads is run. If the
                // follower also moves in this sequence, the follower's curves are replaced by the
                // processed result.
                if(driver.GetAnimatable() is EffectorPart)
                {
                    foreach(IMovementPostProcessor postProcessor in (driver.GetAnimatable() as EffectorPart).postProcessorsAsLeader) 
                    {
                        IAnimatable follower = postProcessor.Follower;
                        if (driversInMovement.Contains(follower.GetAnimatableDriver()))
                        {
                            List<IMovementCurve> newFollowerCurves = postProcessor.ExcecutePostProcess(driversToCurvesInOrder[follower.GetAnimatableDriver()],
                                                                                                       driversToCurvesInOrder[driver]);

                            // Dictionary.Add throws if a second processor in this pass targets the
                            // same follower driver.
                            followerReplacementsToAdd.Add(follower.GetAnimatableDriver(), newFollowerCurves);
                        }
                        else
                        {
                            //Non-obscured follower contribution to  the leader motion
                            IMovementCurve referenceFollowerCurve = GenerateOtherSideOfLeaderFollowerCurveForReferenceCurves(follower.GetAnimatableDriver(),
                                                                                                                                driversToCurvesInOrder[driver]);

                            // A follower that does not move is stood in for by a flat curve at its
                            // current target over the leader's span. The result is stored under
                            // the follower's driver as new curves for the sequence.
                            List<IMovementCurve> newLeaderCurves = postProcessor.ExcecutePostProcess(new List<IMovementCurve> { referenceFollowerCurve },
                                                                                                     driversToCurvesInOrder[driver]);

                            leaderTerminationsToAdd.Add(follower.GetAnimatableDriver(), newLeaderCurves);
                        }
                    }
                }
            }

            //Obscured follower contribution to the non-obscured leder motion
            foreach (var driver in driversInMovement)
            {
                // A moving follower with no entry from the leader pass is processed against a flat
                // curve holding its leader's current target across the follower's span.
                if (driver.GetAnimatable() is EffectorPart && (driver.GetAnimatable() as EffectorPart).postProcessorAsFollower != null &&
                   !leaderTerminationsToAdd.ContainsKey(driver) && !followerReplacementsToAdd.ContainsKey(driver)) 
                {
                    IMovementPostProcessor postProcessor = (driver.GetAnimatable() as EffectorPart).postProcessorAsFollower;

                    IMovementCurve referenceLeaderCurve = GenerateOtherSideOfLeaderFollowerCurveForReferenceCurves(postProcessor.Leader.GetAnimatableDriver(),
                                                                                                                    driversToCurvesInOrder[driver]);

                    List<IMovementCurve> newFollowerCurves = postProcessor.ExcecutePostProcess(driversToCurvesInOrder[driver], 
                                                                                               new List<IMovementCurve> { referenceLeaderCurve });

                    followerReplacementsToAdd.Add(driver, newFollowerCurves);
                }
            }

            //Merge generated curves into the sequence
            foreach (var driver in leaderTerminationsToAdd.Keys)
            {
                // These follower drivers had no curves in this sequence, so each gets a new entry
                // and its curves join the flat list.
                driversToCurvesInOrder.Add(driver, leaderTerminationsToAdd[driver]);
                curvesToPlay.AddRange(driversToCurvesInOrder[driver]);
            }

            foreach (var driver in followerReplacementsToAdd.Keys)
            {
                // Replaced followers have their original curves removed from the flat list before
                // the processed curves are appended, so only the processed version plays.
                foreach (IMovementCurve curvetoRemove in driversToCurvesInOrder[driver])
                    if (curvesToPlay.Contains(curvetoRemove))
                        curvesToPlay.Remove(curvetoRemove);

                driversToCurvesInOrder[driver] = followerReplacementsToAdd[driver];
                curvesToPlay.AddRange(driversToCurvesInOrder[driver]);
            }
        }

        /// <summary>
        /// Builds a flat curve for the given driver at its current movement target, running from
        /// the first reference curve's start to the latest reference end. Example: references at
        /// 0+500 and 500+300 give a flat curve from 0 to 800 ms. An empty reference list fails at
        /// the first index, and a target that is not a MovementDriverTarget throws.
        /// </summary>
        private IMovementCurve GenerateOtherSideOfLeaderFollowerCurveForReferenceCurves(IAnimatableDriver generateDriver, List<IMovementCurve> referenceCurves)
        {
            long startTimeInMS = referenceCurves[0].GetStartTimeInMS();
            long endTimeInMS = startTimeInMS;
            foreach (IMovementCurve curve in referenceCurves)
                if (curve.GetStartTimeInMS() + curve.GetDurrationInMS()> endTimeInMS)
                    endTimeInMS = curve.GetStartTimeInMS() + curve.GetDurrationInMS();

            if (!(generateDriver.GetCurrentTarget() is MovementDriverTarget))
            {
                Debug.LogError("Can only post process movement targets for now. TODO if needed down the road");
                throw new NotImplementedException("Can only post process movement targets for now. TODO if needed down the road");
            }

            float target = (generateDriver.GetCurrentTarget() as MovementDriverTarget).targetMovement;

            BezierCurve referenceFollowerCurve = new BezierCurve(new Point(startTimeInMS, target),
                                                                 new Point(endTimeInMS, target));

            return new CurvedDriverMovementCurve(generateDriver, referenceFollowerCurve, generateDriver.GetHardwareEffectors(false));
        }

        /// <summary>
        /// Collects each distinct serial controller serving any effector of any curve; effectors
        /// with no controller are skipped.
        /// </summary>
        private HashSet<SerialController> GetAllSerialControllersForMovement()
        {
            HashSet<SerialController> serialControllers = new HashSet<SerialController>();

            foreach (var curve in curvesToPlay)
                foreach (var effector in curve.GetHardwareEffectors())
                {
                    SerialController serialController = SerialCommsManager.Instance.GetControllerForHardwareEffector(effector);

                    if (serialController != null)
                        serialControllers.Add(serialController);
                }

            return serialControllers;
        }

        /// <summary>
        /// Wraps every hardware request in BeginModifyCurveSet and EndModifyCurveSet on each
        /// controller involved, and extends the duration for any curve ending past it.
        /// </summary>
        public void Start(MovementManager movementManager)
        {
            this.movementManager = movementManager;
            var serialControllersToWaitForSend = GetAllSerialControllersForMovement();

            foreach (var serialController in serialControllersToWaitForSend)
                serialController.BeginModifyCurveSet();

            foreach (IMovementCurve curve in curvesToPlay)
            {
                curve.TryEnqueueHardwareRequests();

                if (durationInMS < curve.GetStartTimeInMS() + curve.GetDurrationInMS())
                    durationInMS = curve.GetStartTimeInMS() + curve.GetDurrationInMS();
            }

            foreach (var serialController in serialControllersToWaitForSend)
                serialController.EndModifyCurveSet();

            // The clock is read only after queuing, and Update runs once at once so the view and
            // onUpdate start at time zero.
            startSerialTime = SerialTime.Now;
            Update();
        }

        /// <summary>
        /// When complete, each driver's last curve gets FinishForView. The manager's reference is
        /// then cleared and onComplete is told whether the duration was reached.
        /// </summary>
        public void Stop()
        {
            if (IsComplete())
            {
                foreach(var driver in driversToCurvesInOrder.Keys)
                {
                    if (driversToCurvesInOrder[driver].Count > 0)
                        driversToCurvesInOrder[driver][driversToCurvesInOrder[driver].Count - 1].FinishForView();
                }
            }
            movementManager.inProgressSequence = null;
            if (onComplete != null)
                onComplete(currentTimeInMS >= durationInMS);
        }

        public void Update()
        {
            // Example: started at serial time 10000 with a 1500 ms duration, a reading of 12000
            // gives 2000, which is clamped to 1500, so IsComplete is true and Stop runs.
            currentTimeInMS = SerialTime.Now - startSerialTime;
            if (currentTimeInMS >= durationInMS)
                currentTimeInMS = durationInMS;

            foreach (IMovementCurve curve in GetCurvesForTimeInMs(currentTimeInMS))
                curve.EvaluateForView(currentTimeInMS);

            if (onUpdate != null)
                onUpdate(currentTimeInMS);

            if (IsComplete())
                Stop();
        }

        /// <summary>
        /// For each driver, walks the sorted list and keeps the last curve starting at or before
        /// the time. Before the first start, the first curve is still returned, so each driver with
        /// curves contributes exactly one. Example: starts of 0, 400 and 900 at time 500 select the
        /// 400 curve.
        /// </summary>
        private List<IMovementCurve> GetCurvesForTimeInMs(float timeInMs)
        {
            List<IMovementCurve> currentCurvesForAnimatable = new List<IMovementCurve>();

            foreach (var driver in driversToCurvesInOrder.Keys)
            {
                if (driversToCurvesInOrder[driver].Count > 0)
                {
                    IMovementCurve curveForAnimatable = null;

                    foreach (IMovementCurve curve in driversToCurvesInOrder[driver])
                    {
                        if (curveForAnimatable == null)
                        {
                            curveForAnimatable = curve;
                        }
                        else
                        {
                            if (curve.GetStartTimeInMS() > timeInMs)
                                break;

                            curveForAnimatable = curve;
                        }
                    }

                    currentCurvesForAnimatable.Add(curveForAnimatable);
                }
            }


            return currentCurvesForAnimatable;
        }

        /// <summary>
        /// True once the clamped elapsed time reaches the duration; a zero duration counts as
        /// complete from the first Update.
        /// </summary>
        public bool IsComplete() => currentTimeInMS >= durationInMS;

        public long GetDurration() => durationInMS;

        /// <summary>
        /// Trims in place each curve that still ends after the current time, to the range from now
        /// to the duration, and returns those curves; finished curves are left out.
        /// </summary>
        public List<IMovementCurve> TrimForMerge()
        {
            List<IMovementCurve> danglingCurves = new List<IMovementCurve>();

            foreach (var curve in curvesToPlay)
            {
                if (currentTimeInMS < curve.GetStartTimeInMS() + curve.GetDurrationInMS())
                {
                    curve.Trim(currentTimeInMS, durationInMS, true);
                    danglingCurves.Add(curve);
                }
            }

            return danglingCurves;
        }

        /// <summary>
        /// Adds a carried-over curve only when this sequence has no curve of its own for that
        /// driver, so new motion for a driver wins over leftover motion. Carried-over curves added
        /// earlier do not block later ones for the same driver. They are appended unsorted, and
        /// Start extends the duration for them.
        /// </summary>
        public void MergeWithDanglingCurves(List<IMovementCurve> danglingCurves)
        {
            foreach (IMovementCurve curve in danglingCurves)
            {
                bool newDriverSequence = true;
                foreach (IMovementCurve existingCurve in curvesToPlay)
                {
                    if(existingCurve.GetAnimatableDriver() == curve.GetAnimatableDriver() && !danglingCurves.Contains(existingCurve))
                    {
                        newDriverSequence = false;
                        break;
                    }
                }

                if (newDriverSequence)
                {
                    curvesToPlay.Add(curve);
                    if (!driversToCurvesInOrder.ContainsKey(curve.GetAnimatableDriver()))
                        driversToCurvesInOrder.Add(curve.GetAnimatableDriver(), new List<IMovementCurve>());

                    driversToCurvesInOrder[curve.GetAnimatableDriver()].Add(curve);
                }
            }
        }

        /// <summary>
        /// Each incoming curve is cloned twice. One copy is offset by the current elapsed time for
        /// the view, and the other keeps its own times for the hardware queue. A copy is accepted
        /// only if its driver has no curves here or it starts at or after that driver's last curve
        /// ends; otherwise it is dropped with a warning.
        /// </summary>
        public void MergeWithMovementSequence(MovementSequence otherSequence)
        {
            List<IMovementCurve> validCurvesToMerge = new List<IMovementCurve>();
            List<IMovementCurve> hardwareMergeCurves = new List<IMovementCurve>();

            foreach(var curve in otherSequence.curvesToPlay)
            {
                var clonedCurve = curve.Clone();
                var hardwareCurve = curve.Clone();

                clonedCurve.OffsetStartTimeInMS(currentTimeInMS);

                if (!driversToCurvesInOrder.ContainsKey(curve.GetAnimatableDriver()) ||
                    driversToCurvesInOrder[curve.GetAnimatableDriver()].Count == 0)
                {
                    validCurvesToMerge.Add(clonedCurve);
                    hardwareMergeCurves.Add(hardwareCurve);
                }
                else if (clonedCurve.GetStartTimeInMS() >= driversToCurvesInOrder[curve.GetAnimatableDriver()].Last().GetStartTimeInMS() +
                                                            driversToCurvesInOrder[curve.GetAnimatableDriver()].Last().GetDurrationInMS())
                {
                    validCurvesToMerge.Add(clonedCurve);
                    hardwareMergeCurves.Add(hardwareCurve);
                }
                else
                {        
                    Debug.LogWarning("Dropped curve from merge, cannot add to existing sequence. Consider merge dangling or replace");
                }

               
            }

            foreach(var validCurve in validCurvesToMerge)
            {
                if(!driversToCurvesInOrder.ContainsKey(validCurve.GetAnimatableDriver()))
                    driversToCurvesInOrder.Add(validCurve.GetAnimatableDriver(), new List<IMovementCurve>());

                driversToCurvesInOrder[validCurve.GetAnimatableDriver()].Add(validCurve);
                curvesToPlay.Add(validCurve);
                if (durationInMS < validCurve.GetStartTimeInMS() + validCurve.GetDurrationInMS())
                    durationInMS = validCurve.GetStartTimeInMS() + validCurve.GetDurrationInMS();
            }

            // Re-sorting keeps each driver's list in start order for GetCurvesForTimeInMs.
            foreach (var driver in driversToCurvesInOrder.Keys.ToList())
                driversToCurvesInOrder[driver] = driversToCurvesInOrder[driver].OrderBy(o => o.GetStartTimeInMS()).ToList();

            // Controllers are gathered from the whole flat list, which now includes the merged
            // view copies, but only the hardware copies are queued.
            var serialControllersToWaitForSend = GetAllSerialControllersForMovement();

            foreach (var serialController in serialControllersToWaitForSend)
                serialController.BeginModifyCurveSet();

            foreach (IMovementCurve validCurve in hardwareMergeCurves)
                validCurve.TryEnqueueHardwareRequests();

            foreach (var serialController in serialControllersToWaitForSend)
                serialController.EndModifyCurveSet();

            // The incoming sequence's callbacks are chained on, so its listeners hear updates and
            // completion from this running sequence.
            if (otherSequence.onUpdate != null)
                onUpdate += otherSequence.onUpdate;

            if(otherSequence.onComplete != null)
                onComplete += otherSequence.onComplete;
        }

    }
}
