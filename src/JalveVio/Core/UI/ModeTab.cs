using UnityEngine;

namespace JalveVio.Core.UI
{
    /// <summary>
    /// One tab of a menu's mode bar. SetActive marks it as the mode shown (drawn highlighted) or not;
    /// the tab's object itself stays as it is.
    /// </summary>
    public class ModeTab : MonoBehaviour
    {
        public bool IsActive { get; private set; }

        public void SetActive(bool active)
        {
            IsActive = active;
        }
    }
}
