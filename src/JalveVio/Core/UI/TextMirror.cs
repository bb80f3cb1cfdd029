/*
 * Copies the source label's text to the target label every frame while both references are
 * assigned.
 */
using TMPro;
using UnityEngine;

namespace JalveVio.Core.UI
{
    public class TextMirror : MonoBehaviour
    {
        public TextMeshProUGUI source;
        public TextMeshProUGUI target;

        void Update()
        {
            if(source != null && target != null)
            {
                target.text = source.text;
            }
        }
    }
}
