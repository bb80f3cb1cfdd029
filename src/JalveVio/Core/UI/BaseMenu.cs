using UnityEngine;

namespace JalveVio.Core.UI
{
    /// <summary>
    /// A menu a BaseMenuSpawner puts on screen as a clone of its template. Each menu says what it lets
    /// go of when it is destroyed.
    /// </summary>
    public abstract class BaseMenu : MonoBehaviour
    {
        /// <summary>
        /// Fills the menu when it is shown; the menu becomes active here, as its template stays hidden.
        /// </summary>
        public virtual void Configure()
        {
            gameObject.SetActive(true);
        }

        public abstract void OnDestroy();
    }
}
