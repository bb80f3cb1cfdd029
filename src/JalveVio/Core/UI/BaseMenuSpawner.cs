using JalveVio.Core.Events;
using UnityEngine;

namespace JalveVio.Core.UI
{
    /// <summary>
    /// Shows a menu as a clone of its template under this object, and hides it by destroying the clone.
    /// Subclasses say which events show and hide it. Opening another project hides a shown menu, since it
    /// shows the old project's things.
    /// </summary>
    public class BaseMenuSpawner : MonoBehaviour, IEventResponder
    {
        [SerializeField] protected BaseMenu menuTemplate;

        protected BaseMenu clone;

        private void Awake()
        {
            EventsManager.Instance.RegisterResponder(this, true);
        }

        private void OnDestroy()
        {
            if (EventsManager.Instance != null)
            {
                EventsManager.Instance.RegisterResponder(this, false);
            }
        }

        /// <summary>
        /// A menu already shown stays as it is. Animated only chooses whether it slides in when drawn.
        /// </summary>
        public void Show(bool animated = false)
        {
            if (clone != null)
            {
                return;
            }
            clone = Instantiate(menuTemplate, transform);
            clone.Configure();
        }

        public void Hide(bool animated = false)
        {
            if (clone != null)
            {
                Destroy(clone.gameObject);
                clone = null;
            }
        }

        public virtual void HandleEvent(BaseEvent baseEvent)
        {
            if (baseEvent is UIEvent_ClearForFileOpening)
            {
                Hide();
            }
        }
    }
}
