using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// An inverse kinematics chain: the joints from the root joint down to the tip point are turned so the
    /// tip reaches this part's view (the chain's target), and its rotation too when matchTargetRotation is set.
    /// </summary>
    public class IKChain : Part
    {
        public ArticulationJoint rootJoint;
        public Part TipPoint;
        [JsonProperty] public bool matchTargetRotation;

        /// <summary>
        /// The joints above the tip point, from the root joint down.
        /// </summary>
        public List<ArticulationJoint> GetAllJointsFromRootToTip()
        {
            List<Part> parents = PartDepot.Instance.GetAllParentsInAscendingOrderOfPart(TipPoint);
            return parents.Skip(parents.IndexOf(rootJoint)).OfType<ArticulationJoint>().ToList();
        }
    }
}
