using UnityEngine;

namespace JalveVio.Core.Transitionable
{
    /// <summary>
    /// An object that moves between looks named in the scene ("selected", "unselected", ...) and keeps
    /// the one it is in. Hide sets it inactive, unless IgnoreNextSetInactive asked it once to stay, so
    /// it can still play the transition it is given next.
    /// </summary>
    public class TransitionableObject : MonoBehaviour
    {
        private const string HIDE_TRANSITION = "Hide";

        private bool ignoreNextSetInactive;

        public string CurrentTransition { get; private set; }

        /// <summary>
        /// Animated only chooses whether the look blends over or is there at once when drawn.
        /// </summary>
        public void TransitionTo(string transitionName, bool animated = true)
        {
            CurrentTransition = transitionName;
        }

        public void Hide()
        {
            TransitionTo(HIDE_TRANSITION);
            if (ignoreNextSetInactive)
            {
                ignoreNextSetInactive = false;
                return;
            }
            gameObject.SetActive(false);
        }

        public void IgnoreNextSetInactive()
        {
            ignoreNextSetInactive = true;
        }
    }
}
