using System.Collections.Generic;

/// <summary>
/// Rewrites a follower's motion from a leader's: given both sides' curves over the same time, it
/// returns the curves the follower plays instead.
/// </summary>
public interface IMovementPostProcessor
{
    IAnimatable Leader { get; }

    IAnimatable Follower { get; }

    /// <summary>
    /// False when the leader or follower is no longer in the project.
    /// </summary>
    bool Executable { get; }

    List<IMovementCurve> ExcecutePostProcess(List<IMovementCurve> followerCurves, List<IMovementCurve> leaderCurves);
}
