using System;
using UnityEngine;

namespace JalveVio.Core.UI
{
    /// <summary>
    /// An on/off switch. Code sets what it shows with SetState, which calls no handler; a user's click
    /// flips it and calls the handlers wired to onValueChanged with the new value.
    /// </summary>
    public class JalveVioToggle : MonoBehaviour
    {
        [SerializeField] private bool isOn;

        public event Action<bool> onValueChanged;

        public bool IsOn => isOn;

        /// <summary>
        /// Animated only chooses whether the switch slides or jumps to the state when it is drawn.
        /// </summary>
        public void SetState(bool value, bool animated = true)
        {
            isOn = value;
        }

        public void HandleClick()
        {
            isOn = !isOn;
            onValueChanged?.Invoke(isOn);
        }
    }
}
