using Newtonsoft.Json;
using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// A part that turns about its axis, relative to its parent part, from minAngle to maxAngle degrees.
    /// </summary>
    public class ArticulationJoint : Part
    {
        [JsonProperty] public Vector3 axis = Vector3.forward;
        [JsonProperty] public float minAngle = -180f;
        [JsonProperty] public float maxAngle = 180f;
    }
}
