using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// A part's object in the scene: its transform carries the part's pose, and the views of a part's
    /// children sit under it, so the scene's hierarchy is the part hierarchy.
    /// </summary>
    public class PartView : MonoBehaviour
    {
        public Part part;
    }
}
