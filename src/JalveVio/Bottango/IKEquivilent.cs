/*
 * Builds a parallel GameObject copy of an articulation chain and drives it with an IK solver. The
 * constructor nests holder objects that mirror the root joint's ancestors. It then walks the part
 * tree from the root toward the tip, creating a sim object per part and attaching an
 * IKJointEquivilent to each joint. After the solver is configured and its chain processed, every
 * solver node is mapped back to its joint's equivalent. Solving happens only when UpdateSolver is
 * called.
 */
using UnityEngine;
using System.Collections.Generic;
using JalveVio.Bottango.Articulation;

namespace JalveVio.Bottango
{
    public class IKEquivilent
    {
        public IKChain iKChain;
        public GameObject rootObject;
        public Transform topLevelParent;

        /// <summary>
        /// Added to the root sim object with solveOnUpdate off, so it solves only through
        /// UpdateSolver.
        /// </summary>
        HybridInverseKinematicsNode ikComponent;

        /// <summary>
        /// Holds the root joint and every non-tip joint reached on the walk; the tip point has no
        /// entry.
        /// </summary>
        public Dictionary<ArticulationJoint, IKJointEquivilent> jointEquivilents = new Dictionary<ArticulationJoint, IKJointEquivilent>();

        public IKEquivilent(IKChain iKChain, Transform parentTransform, GameObject debugPrefab = null)
        {
            this.iKChain = iKChain;

            PartHolder rootPartHolder = new PartHolder(iKChain.rootJoint);

            // Index 0 becomes the outermost holder under parentTransform, and each later entry
            // nests under the previous one, so the last holder contains the root sim object.
            // Holders copy local poses, reproducing the real parents' placement.
            List<Part> parentListBottom = PartDepot.Instance.GetAllParentsInAscendingOrderOfPart(iKChain.rootJoint);
            Transform lastParentTransform = null;

            topLevelParent = null;

            // Lets the solver's nodes be traced back to parts after ProcessChain; holder objects
            // are not added.
            Dictionary<GameObject, Part> objectsToPart = new Dictionary<GameObject, Part>();

            //create the holder parent structure
            for (int i = 0; i < parentListBottom.Count; i++)
            {
                GameObject parentObject = new GameObject(parentListBottom[i].Name + " parent holder");

                if (i == 0)
                {
                    parentObject.transform.parent = parentTransform;
                    topLevelParent = parentObject.transform;
                }
                else
                {
                    parentObject.transform.parent = lastParentTransform;
                }

                lastParentTransform = parentObject.transform;
                parentObject.transform.localPosition = parentListBottom[i].partView.transform.localPosition;
                parentObject.transform.localRotation = parentListBottom[i].partView.transform.localRotation;
            }

            if(debugPrefab != null)
            {
                rootObject = GameObject.Instantiate(debugPrefab);
                rootObject.name = iKChain.rootJoint.Name + " sim";
            }
            else
            {
                rootObject = new GameObject(iKChain.rootJoint.Name + " sim");
            }
            objectsToPart.Add(rootObject, iKChain.rootJoint);

            // With no ancestors, the root hangs directly under parentTransform and topLevelParent
            // stays null.
            if (lastParentTransform == null)
            {
                rootObject.transform.parent = parentTransform;
            }
            else
            {
                rootObject.transform.parent = lastParentTransform;
            }
            rootObject.transform.localPosition = iKChain.rootJoint.partView.transform.localPosition;
            rootObject.transform.localRotation = iKChain.rootJoint.partView.transform.localRotation;

            List<Part> fromRootToTipParts = new List<Part>();
            foreach (ArticulationJoint joint in iKChain.GetAllJointsFromRootToTip())
            {
                fromRootToTipParts.Add(joint);
            }
            // add the tipPart
            fromRootToTipParts.Add(iKChain.TipPoint);

            ikComponent = rootObject.AddComponent<HybridInverseKinematicsNode>();
            ikComponent.solveOnUpdate = false;

            IKJointEquivilent rootIKEquvilent = rootObject.AddComponent<IKJointEquivilent>();
            jointEquivilents.Add(iKChain.rootJoint, rootIKEquvilent);

            // The walk starts at index 1 because the root already has its sim object; the index
            // advances only when the target part itself is reached.
            int iPartIterator = 1;
            PartHolder currentPartHolder = rootPartHolder;

            Transform currentTransform = rootObject.transform;
            Transform endNode = null;
            // Example: root A has a bracket B that contains joint C, with tip T under C, so the
            // targets are A, C, T. Seeking C, B contains it, so "B sim" is tagged ExcludeFromIK.
            // Next, C itself matches and gets an IKJointEquivilent; then T becomes endNode.
            while (iPartIterator < fromRootToTipParts.Count)
            {
                Part part = fromRootToTipParts[iPartIterator];
                PartHolder nextGoodParentHolder = null;

                // Each target must be the current holder's child or lie beneath one; if none
                // matches, nextGoodParentHolder stays null and the accesses below throw.
                foreach (PartHolder child in currentPartHolder.children)
                {
                    if (child.part == part || child.GetAllChildParts().Contains(part))
                    {
                        nextGoodParentHolder = child;
                        break;
                    }
                }

                GameObject partObject;
                // Only the target parts get the debug prefab; intermediate parts always get a
                // plain object.
                if (debugPrefab != null && nextGoodParentHolder.part == part)
                {
                    partObject = GameObject.Instantiate(debugPrefab);
                    partObject.name = nextGoodParentHolder.part.Name + " sim";
                }
                else
                {
                    partObject = new GameObject(nextGoodParentHolder.part.Name + " sim");
                }
                objectsToPart.Add(partObject, nextGoodParentHolder.part);

                partObject.transform.parent = currentTransform;
                currentTransform = partObject.transform;

                // Setting the world pose places each sim object exactly on its real part, whatever
                // sim parent it hangs under.
                partObject.transform.position = nextGoodParentHolder.part.partView.transform.position;
                partObject.transform.rotation = nextGoodParentHolder.part.partView.transform.rotation;

                // The last target is the tip point, which marks the solver's end node instead of
                // getting a joint equivalent.
                if(nextGoodParentHolder.part == part)
                {
                    if(iPartIterator < fromRootToTipParts.Count - 1)
                    {
                        ArticulationJoint joint = part as ArticulationJoint;
                        IKJointEquivilent jointEq = partObject.AddComponent<IKJointEquivilent>();
                        jointEquivilents.Add(joint, jointEq);
                    }
                    else
                    {
                        endNode = partObject.transform;
                    }
                    iPartIterator++;
                }
                else
                {
                    partObject.tag = "ExcludeFromIK";
                }

                currentPartHolder = nextGoodParentHolder;
            }

            // Joint limits are enforced strictly and at full strength.
            ikComponent.mode = IKMode.Hierarchy;
            ikComponent.enableJointLimits = true;
            ikComponent.jointLimitStrength = 1;
            ikComponent.useStrictLimits = true;

            ikComponent.rootNode = rootObject.transform;
            ikComponent.endNode = endNode;

            // End orientation is constrained, in global space, only when the chain is set to match
            // the target's rotation.
            ikComponent.constrainEndOrientation = iKChain.matchTargetRotation;
            ikComponent.constrainInGlobalSpace = iKChain.matchTargetRotation;

            ikComponent.targetTransform = iKChain.partView.transform;

            // Root, end and target are assigned before these two calls, and nodes is read only
            // after them.
            ikComponent.ResetAll();
            ikComponent.ProcessChain();

            // Each solver node's transform is looked up in objectsToPart, and only joints are
            // configured with their matching node.
            for (int i = 0; i < ikComponent.nodes.Count; i++)
            {
                Part part = objectsToPart[ikComponent.nodes[i].jointTransform.gameObject];
                if(part is ArticulationJoint)
                {
                    ArticulationJoint joint = part as ArticulationJoint;
                    GetJointEquivilentForJoint(joint).Configure(joint, ikComponent.nodes[i]);
                }
            }
        }

        /// <summary>
        /// Destroying the top-level holder also removes the simulated chain beneath it. When the
        /// root joint has no parents, topLevelParent stays null and the chain's root object goes instead.
        /// </summary>
        public void Destroy()
        {
            if(topLevelParent != null)
            {
                GameObject.Destroy(topLevelParent.gameObject);
            }
            else
            {
                GameObject.Destroy(rootObject);
            }
        }

        /// <summary>
        /// Sets the same flag on every joint equivalent, the root included.
        /// </summary>
        public void SetSyncronizeWithParts(bool sync)
        {
            foreach (ArticulationJoint joint in jointEquivilents.Keys)
            {
                jointEquivilents[joint].sync = sync;
            }
        }

        /// <summary>
        /// Returns null for joints outside the chain and for the tip point.
        /// </summary>
        public IKJointEquivilent GetJointEquivilentForJoint(ArticulationJoint joint)
        {
            if (jointEquivilents.ContainsKey(joint))
            {
                return jointEquivilents[joint];
            }
            return null;
        }

        public void UpdateSolver()
        {
            ikComponent.UpdateSolver();
        }
    }
}
