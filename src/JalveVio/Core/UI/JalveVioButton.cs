using UnityEngine;

namespace JalveVio.Core.UI
{
    /// <summary>
    /// A button. Its owner sets whether it should take clicks; the button fades to that state when it
    /// is drawn.
    /// </summary>
    public class JalveVioButton : MonoBehaviour
    {
        public bool desiredInteractableState = true;
    }
}
