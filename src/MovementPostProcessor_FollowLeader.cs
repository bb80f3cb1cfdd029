/*
 * Blends a follower part's movement toward a leader part's by handing FollowLeader to the shared
 * post-process helper along with both curve lists. The helper applies it to follower and leader
 * targets. The influence is fixed at construction, and the processor counts as executable only
 * while both parts are still in the project's part list.
 */
using System.Collections.Generic;
using JalveVio.Bottango.Articulation;
using UnityEngine;

/// <summary>
/// Pulls a follower's movement toward its leader's by the influence (0 leaves the follower as
/// animated, 1 moves it exactly as the leader).
/// </summary>
public class MovementPostProcessor_FollowLeader : IMovementPostProcessor
{
    public IAnimatable Leader { get; }

    public IAnimatable Follower { get; }

    private readonly float influence;

    public MovementPostProcessor_FollowLeader(EffectorPart leader, EffectorPart follower, float influence)
    {
        Leader = leader;
        Follower = follower;
        this.influence = influence;
    }

    public bool Executable
    {
        get
        {
            List<Part> parts = PartDepot.Instance.GetAllParts();
            return parts.Contains(Leader as Part) && parts.Contains(Follower as Part);
        }
    }

    public List<IMovementCurve> ExcecutePostProcess(List<IMovementCurve> followerCurves, List<IMovementCurve> leaderCurves)
    {
        return MovementPostProcessorHelper.ExecutePostProcess(this, followerCurves, leaderCurves, FollowLeader);
    }

    private IAnimatableDriverTarget FollowLeader(IAnimatableDriverTarget followerTarget, IAnimatableDriverTarget leaderTarget)
    {
        float followerMovement = (followerTarget as MovementDriverTarget).targetMovement;
        float leaderMovement = (leaderTarget as MovementDriverTarget).targetMovement;
        // Example: follower 0.2, leader 0.8, influence 0.25 gives 0.2 + (0.8 − 0.2) × 0.25 = 0.35.
        // Mathf.Lerp clamps the influence to 0..1.
        return new MovementDriverTarget(followerTarget.GetAnimatableDriver(), Mathf.Lerp(followerMovement, leaderMovement, influence));
    }
}
