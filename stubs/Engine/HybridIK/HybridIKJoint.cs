// Replacement for the hybrid IK asset's solver node (outside code, not rebuilt): one transform of the chain and its hinge.
using UnityEngine;

/// <summary>
/// One node of a solver chain: the transform the solver turns and, once given an axis, the hinge it may turn about,
/// limited to minAngle..maxAngle degrees from the node's identity local rotation.
/// </summary>
public class HybridIKJoint
{
    public Transform jointTransform;
    public Vector3 limitAxis = Vector3.zero;
    public float minAngle = -180f;
    public float maxAngle = 180f;

    public HybridIKJoint(Transform jointTransform)
    {
        this.jointTransform = jointTransform;
    }

    /// <summary>
    /// Keeps only the turn about the hinge axis, and moves its angle toward the limits by strength (1 clamps it).
    /// A node without an axis turns freely.
    /// </summary>
    internal void ApplyLimits(float strength)
    {
        if (limitAxis.sqrMagnitude == 0f)
        {
            return;
        }
        Vector3 axis = limitAxis.normalized;
        Quaternion q = jointTransform.localRotation;
        float angle = (float)(System.Math.Atan2(Vector3.Dot(new Vector3(q.x, q.y, q.z), axis), q.w) * 360.0 / System.Math.PI);
        angle = angle > 180f ? angle - 360f : angle < -180f ? angle + 360f : angle;
        float clamped = angle < minAngle ? minAngle : angle > maxAngle ? maxAngle : angle;
        jointTransform.localRotation = Quaternion.AngleAxis(angle + (clamped - angle) * strength, axis);
    }
}
