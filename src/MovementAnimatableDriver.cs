/*
 * Keeps one effector part's current movement target, starting at the given movement. The parts
 * below it are found by searching the part depot for parts that name this one as their parent, and
 * their drivers are walked in turn. Only bezier-based movement curves become serial curves, and
 * the part itself does that conversion.
 */
using System.Collections.Generic;
using System.Linq;
using JalveVio.Bottango.Articulation;

/// <summary>
/// Drives an effector part by a movement from 0 (its low end) to 1 (its high end). The parts that
/// name this part as their parent hang below it.
/// </summary>
public class MovementAnimatableDriver : IAnimatableDriver
{
    private readonly EffectorPart part;
    private IAnimatableDriverTarget currentTarget;

    public MovementAnimatableDriver(EffectorPart part, float startMovement)
    {
        this.part = part;
        currentTarget = new MovementDriverTarget(this, startMovement);
    }

    public IAnimatable GetAnimatable() => part;

    public IAnimatableDriverTarget GetCurrentTarget() => currentTarget;

    public void SetCurrentTarget(IAnimatableDriverTarget target)
    {
        currentTarget = target;
    }

    public List<IHardwareEffector> GetHardwareEffectors(bool includeSubAnimatables)
    {
        List<IHardwareEffector> effectors = new List<IHardwareEffector> { part };
        if (includeSubAnimatables)
        {
            // The recursive list already reaches every level below and leaves this part out, so
            // each sub gives only its own effectors (false); this part's effector appears only
            // once.
            foreach (IAnimatable sub in GetAllSubAnimatables(true, false))
            {
                effectors.AddRange(sub.GetAnimatableDriver().GetHardwareEffectors(false));
            }
        }
        return effectors;
    }

    public List<IAnimatable> GetAllSiblingAnimatables()
    {
        return new List<IAnimatable> { part };
    }

    public List<IAnimatable> GetAllSubAnimatables(bool recursive, bool includeSelf)
    {
        List<IAnimatable> subAnimatables = new List<IAnimatable>();
        if (includeSelf)
        {
            subAnimatables.Add(part);
        }

        // Every call scans the whole depot. The p != part check keeps a part that names itself as
        // parent from listing itself.
        foreach (EffectorPart child in PartDepot.Instance.GetParts<EffectorPart>().Where(p => p != part && p.parent == part.Name))
        {
            subAnimatables.Add(child);
            if (recursive)
            {
                // Depth first: each child comes right before its own descendants, e.g. A, A's
                // children, then B.
                subAnimatables.AddRange(child.GetAnimatableDriver().GetAllSubAnimatables(true, false));
            }
        }
        return subAnimatables;
    }

    /// <summary>
    /// A movement target moves its own part only, so the parts below stay at their current targets.
    /// </summary>
    public List<IAnimatableDriverTarget> GetAllSubAnimatableDriverTargetsForThisAnimatableDriverTarget(IAnimatableDriverTarget target, bool recursive)
    {
        return GetAllSubAnimatables(recursive, false).Select(sub => sub.GetAnimatableDriver().GetCurrentTarget()).ToList();
    }

    public ISerialCurve ConvertMovementCurveToSerialCurve(IMovementCurve movementCurve)
    {
        // Any other kind of movement curve, or null, gives a null serial curve.
        BezierCurve curve = (movementCurve as CurvedDriverMovementCurve)?.curve;
        return curve == null ? null : part.ConvertCurveToSerialCurve(curve);
    }
}
