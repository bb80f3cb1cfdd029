using UnityEngine;

namespace JalveVio.Core.UI
{
    /// <summary>
    /// A menu a BaseMenuSpawner puts on screen as a clone of its template. A menu that holds something
    /// lets go of it when it is destroyed.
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

        /// <summary>
        /// Takes the menu off screen through the spawner it was shown under.
        /// </summary>
        protected void Hide()
        {
            transform.parent.GetComponent<BaseMenuSpawner>().Hide();
        }

        public virtual void OnDestroy()
        {
        }
    }
}
