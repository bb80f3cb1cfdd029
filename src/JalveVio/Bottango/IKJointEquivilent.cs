using JalveVio.Bottango.Articulation;
using UnityEngine;

namespace JalveVio.Bottango
{
    /// <summary>
    /// The simulated copy of one joint in an IKEquivilent. While sync is on, it carries the solved
    /// rotation back to its joint's view each frame.
    /// </summary>
    public class IKJointEquivilent : MonoBehaviour
    {
        public bool sync;
        private ArticulationJoint joint;

        /// <summary>
        /// Ties this copy to its joint and gives the joint's axis and limits to its solver node.
        /// </summary>
        public void Configure(ArticulationJoint joint, HybridIKJoint node)
        {
            this.joint = joint;
            node.limitAxis = joint.axis;
            node.minAngle = joint.minAngle;
            node.maxAngle = joint.maxAngle;
        }

        private void LateUpdate()
        {
            if (sync)
            {
                joint.partView.transform.localRotation = transform.localRotation;
            }
        }
    }
}
