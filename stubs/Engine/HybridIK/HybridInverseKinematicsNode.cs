// Replacement for the hybrid IK asset's solver component (outside code, not rebuilt): a plain cyclic coordinate
// descent solver over the engine stand-in's transform math.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Solves a chain of transforms so its end node reaches the target. ProcessChain builds the nodes from the root node
/// down to the end node, skipping objects tagged "ExcludeFromIK" (they ride along with their parent node);
/// UpdateSolver turns each node in turn, from the end back to the root, toward the target.
/// </summary>
public class HybridInverseKinematicsNode : MonoBehaviour
{
    private const int Iterations = 32;
    private const float Tolerance = 0.0005f;

    public IKMode mode = IKMode.Hierarchy;
    public bool solveOnUpdate = true;

    public Transform rootNode;
    public Transform endNode;
    public Transform targetTransform;

    public bool enableJointLimits;
    /// <summary>How far a node past its limits is pulled back to them each step, 0..1, unless the limits are strict.</summary>
    public float jointLimitStrength = 1f;
    public bool useStrictLimits;

    /// <summary>The end node also takes the target's rotation, turned by the last node before it.</summary>
    public bool constrainEndOrientation;
    /// <summary>That rotation is the target's world rotation; otherwise its local rotation, under the root's parent.</summary>
    public bool constrainInGlobalSpace;

    public List<HybridIKJoint> nodes = new List<HybridIKJoint>();

    private void Update()
    {
        if (solveOnUpdate)
        {
            UpdateSolver();
        }
    }

    public void ResetAll()
    {
        nodes.Clear();
    }

    /// <summary>Builds the nodes from the root node to the end node (mode Hierarchy).</summary>
    public void ProcessChain()
    {
        nodes.Clear();
        for (Transform t = endNode; t != null; t = t.parent)
        {
            if (t.gameObject.tag != "ExcludeFromIK")
            {
                nodes.Insert(0, new HybridIKJoint(t));
            }
            if (t == rootNode)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Turns each node but the end, from the last back to the root, so the end node points at the target, until it
    /// is there; with constrainEndOrientation the last node turns to give the end node the target's rotation instead.
    /// </summary>
    public void UpdateSolver()
    {
        int last = nodes.Count - 2;
        Quaternion goal = constrainInGlobalSpace || rootNode.parent == null
            ? targetTransform.rotation
            : rootNode.parent.rotation * targetTransform.localRotation;
        for (int iteration = 0; iteration < Iterations; iteration++)
        {
            for (int i = constrainEndOrientation ? last - 1 : last; i >= 0; i--)
            {
                Transform joint = nodes[i].jointTransform;
                Turn(nodes[i], Quaternion.FromToRotation(endNode.position - joint.position, targetTransform.position - joint.position));
            }
            if (constrainEndOrientation)
            {
                Turn(nodes[last], goal * Quaternion.Inverse(endNode.rotation));
            }
            if (Vector3.Distance(endNode.position, targetTransform.position) < Tolerance)
            {
                return;
            }
        }
    }

    private void Turn(HybridIKJoint node, Quaternion worldTurn)
    {
        node.jointTransform.rotation = worldTurn * node.jointTransform.rotation;
        if (enableJointLimits)
        {
            node.ApplyLimits(useStrictLimits ? 1f : jointLimitStrength);
        }
    }
}
