using System;
using System.Collections.Generic;
using BotTangoSerial;

/// <summary>
/// Moves parts from where they are to given targets, at a pace of the full range per second,
/// through the movement manager. Parts still moving from earlier jogs keep moving.
/// </summary>
public static class Jogger
{
    private const float FULL_RANGE_DURATION_MS = 1000f;

    public class JogParams
    {
        public List<IAnimatableDriverTarget> targets;
        /// <summary>
        /// Where to start from instead of a driver's current target, for the drivers listed.
        /// </summary>
        public List<IAnimatableDriverTarget> startingOverrideTargets;
        /// <summary>
        /// Ease in and out rather than move at one speed.
        /// </summary>
        public bool curved;
        public long startTimeOffsetInMS;
        /// <summary>
        /// Send a curve even to a part already at its target.
        /// </summary>
        public bool forceIfAlreadyAtTarget = true;
        public Action<bool> onComplete;

        public JogParams(List<IAnimatableDriverTarget> targets)
        {
            this.targets = targets;
        }
    }

    /// <summary>
    /// One curve per movement target, from its starting target to it, beginning at the offset.
    /// </summary>
    public static List<IMovementCurve> GetJogCurves(JogParams jogParams)
    {
        List<IMovementCurve> curves = new List<IMovementCurve>();
        foreach (IAnimatableDriverTarget target in jogParams.targets)
        {
            IAnimatableDriver driver = target.GetAnimatableDriver();
            IAnimatableDriverTarget start = jogParams.startingOverrideTargets?.Find(other => other.GetAnimatableDriver() == driver) ?? driver.GetCurrentTarget();
            if (!jogParams.forceIfAlreadyAtTarget && start.IsEquivilent(target))
            {
                continue;
            }
            if (!(start is MovementDriverTarget from) || !(target is MovementDriverTarget to))
            {
                continue;
            }

            long duration = (long)Math.Round(Math.Abs(to.targetMovement - from.targetMovement) * FULL_RANGE_DURATION_MS);
            Point startPoint = new Point(jogParams.startTimeOffsetInMS, from.targetMovement);
            Point endPoint = new Point(jogParams.startTimeOffsetInMS + duration, to.targetMovement);
            BezierCurve curve = jogParams.curved ? BezierCurve.EaseInOut(startPoint, endPoint) : new BezierCurve(startPoint, endPoint);
            curves.Add(new CurvedDriverMovementCurve(driver, curve, driver.GetHardwareEffectors(false)));
        }
        return curves;
    }

    public static void SendJog(List<IAnimatableDriverTarget> targets)
    {
        SendJog(new JogParams(targets));
    }

    public static void SendJog(JogParams jogParams)
    {
        MovementManager.MovementSequence sequence = new MovementManager.MovementSequence(GetJogCurves(jogParams), jogParams.onComplete, null, 0);
        MovementManager.Instance.Move(sequence, MovementManager.MergeType.CreateNewSequenceAndKeepIncompleteCurves);
    }
}
