/*
 * Holds the studio's current mode, changing it only on the four set-mode events. An opened file is
 * turned into a set-animate event sent through the EventsManager, so other responders hear that
 * mode change too.
 */
using JalveVio.Core.Events;
using UnityEngine;

namespace JalveVio.Bottango.UI
{
    /// <summary>
    /// Knows which mode the studio is in (Configure at first), following the set-mode events. An
    /// opened project file puts it in Animate mode.
    /// </summary>
    public class EventsDispatcherManager : MonoBehaviour, IEventResponder
    {
        public enum Mode
        {
            Configure,
            Animate,
            Media,
            Hardware
        }

        private static EventsDispatcherManager _instance;
        /// <summary>
        /// Looked up in the scene on first use and cached; while none exists, each read searches
        /// again and returns null.
        /// </summary>
        public static EventsDispatcherManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<EventsDispatcherManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Stays Configure until a set-mode event or an opened file arrives.
        /// </summary>
        private Mode currentMode = Mode.Configure;

        private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

        private void OnDestroy()
        {
            if (EventsManager.Instance != null)
            {
                EventsManager.Instance.RegisterResponder(this, false);
            }
        }

        public Mode GetCurrentMode()
        {
            return currentMode;
        }

        public void HandleEvent(BaseEvent baseEvent)
        {
            // Any other event type is ignored.
            switch (baseEvent)
            {
                case UIEvent_SetModeConfigure _:
                    currentMode = Mode.Configure;
                    break;
                case UIEvent_SetModeAnimate _:
                    currentMode = Mode.Animate;
                    break;
                case UIEvent_SetModeMedia _:
                    currentMode = Mode.Media;
                    break;
                case UIEvent_SetModeHardware _:
                    currentMode = Mode.Hardware;
                    break;
                case UIEvent_FileOpened _:
                    // SendEvent hands the event to every responder before it returns, so
                    // currentMode is already Animate when this call ends. Other responders hear
                    // the file-opened event first and the set-animate event second.
                    EventsManager.Instance.SendEvent(new UIEvent_SetModeAnimate());
                    break;
            }
        }
    }
}
