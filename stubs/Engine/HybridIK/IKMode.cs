// Replacement for the hybrid IK asset's IKMode (outside code, not rebuilt): how the solver finds its chain.

/// <summary>
/// How the solver finds its chain: Hierarchy reads it from the transform tree, from the root node down to the end node.
/// </summary>
public enum IKMode
{
    Hierarchy
}
