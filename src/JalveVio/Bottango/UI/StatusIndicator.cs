using UnityEngine;

namespace JalveVio.Bottango.UI
{
    /// <summary>
    /// A coloured light telling how something stands: red, yellow or green.
    /// </summary>
    public class StatusIndicator : MonoBehaviour
    {
        public StatusIndicatiorColor CurrentColor { get; private set; }

        /// <summary>
        /// Animated only chooses whether the light fades to the colour or shows it at once when drawn.
        /// </summary>
        public void UpdateStatus(StatusIndicatiorColor color, bool animated)
        {
            CurrentColor = color;
        }

        public void UpdateStatusNonAnimated(StatusIndicatiorColor color)
        {
            UpdateStatus(color, false);
        }

        /// <summary>
        /// Shows the colour again, as after being hidden; subclasses read it afresh from what they watch.
        /// </summary>
        public virtual void Refresh()
        {
            UpdateStatus(CurrentColor, true);
        }
    }
}
