/*
 * Holds one movement value aimed at an animatable driver. It is serialized with Newtonsoft.Json,
 * and the driver link is ignored, so RebuildAfterDesierialization must reattach the driver after
 * loading.
 */
using Newtonsoft.Json;
using JalveVio.Core.Events;
using UnityEngine;

public class MovementDriverTarget : IAnimatableDriverTarget
{
    [JsonIgnore]
    public IAnimatableDriver animatableDriver;

    public float targetMovement;

    public IAnimatableDriver GetAnimatableDriver() => animatableDriver;

    public MovementDriverTarget(IAnimatableDriver animatableDriver, float targetMovement)
    {
        this.animatableDriver = animatableDriver;
        this.targetMovement = targetMovement;
    }

    public MovementDriverTarget() { }

    public void RebuildAfterDesierialization(IAnimatableDriver driver)
    {
        this.animatableDriver = driver;
    }

    /// <summary>
    /// Equivalent only to another MovementDriverTarget with the same driver instance by reference
    /// and a movement value equal under Mathf.Approximately; any other target type gives false.
    /// </summary>
    public bool IsEquivilent(IAnimatableDriverTarget other)
    {
        if (!(other is MovementDriverTarget))
            return false;

        if ((other as MovementDriverTarget).animatableDriver != this.animatableDriver)
            return false;

        if (!Mathf.Approximately((other as MovementDriverTarget).targetMovement, this.targetMovement))
            return false;

        return true;
    }

    public IAnimatableDriverTarget Clone() => new MovementDriverTarget(animatableDriver, targetMovement);
}
