/*
 * Works out which animatables hide others when several are animated together, either by one
 * animatable's driver containing another or by siblings sharing a driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static public class ObscuredAnimatableUtility
{
    /// <summary>
    /// Returns the first candidate, never a sibling, whose driver lists the animatable among its
    /// sub-animatables and that no other candidate contains in turn; recursion checks one nesting
    /// level per call; null when none qualifies.
    /// </summary>
    static public IAnimatable GetAnimatableThatObscuresAnimatable(IAnimatable animatable, List<IAnimatable> obscuringCandidates)
    {
        if (animatable == null)
        {
            return null;
        }

        List<IAnimatable> candidates = new List<IAnimatable>();
        List<IAnimatable> siblings = animatable.GetAnimatableDriver().GetAllSiblingAnimatables();
        foreach (var candidate in obscuringCandidates)
        {
            if (candidate == null || siblings.Contains(candidate))
                continue;

            foreach (var subAnimatable in candidate.GetAnimatableDriver().GetAllSubAnimatables(true, true))
            {
                if (subAnimatable == animatable)
                    candidates.Add(candidate);
            }
        }

        IAnimatable candidateObscuringAnimatable = null;
        foreach (var candidate in candidates)
        {
            //Make sure other candidates don't themselves obscure this candidate
            if (GetAnimatableThatObscuresAnimatable(candidate, obscuringCandidates) == null)
            {
                candidateObscuringAnimatable = candidate;
                break;
            }
        }

        return candidateObscuringAnimatable;
    }

    /// <summary>
    /// For each sibling pair, the one met first as main becomes preserving and the other
    /// obscurable; a main already marked obscurable is skipped. Example: siblings listed A then B
    /// give A preserving and B obscurable. Returns preserving first, obscurable second.
    /// </summary>
    static public Tuple<List<IAnimatable>, List<IAnimatable>> GetPreservedAnimatablesAndSiblingObscured(List<IAnimatable> animatables)
    {
        List<IAnimatable> preservingAnimatables = new List<IAnimatable>();
        List<IAnimatable> siblingObscurableAnimatables = new List<IAnimatable>();

        foreach (var mainAnimatable in animatables)
        {
            if (mainAnimatable == null)
                continue;

            List<IAnimatable> siblings = mainAnimatable.GetAnimatableDriver().GetAllSiblingAnimatables();

            foreach (var siblingAnimatable in animatables)
            {
                if (siblingAnimatable == null || mainAnimatable == siblingAnimatable)
                    continue;

                if (siblings.Contains(siblingAnimatable) &&
                    !siblingObscurableAnimatables.Contains(mainAnimatable))
                {
                    if (!preservingAnimatables.Contains(mainAnimatable))
                        preservingAnimatables.Add(mainAnimatable);

                    if (!siblingObscurableAnimatables.Contains(siblingAnimatable))
                        siblingObscurableAnimatables.Add(siblingAnimatable);
                }
            }
        }

        return new Tuple<List<IAnimatable>, List<IAnimatable>>(preservingAnimatables, siblingObscurableAnimatables);
    }
}
