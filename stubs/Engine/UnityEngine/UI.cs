// Stand-in for the game engine's UnityEngine.UI scroll view (outside code, not rebuilt): holds its value, no rendering.
namespace UnityEngine.UI
{
    /// <summary>Scroll position, 0..1 on each axis; (0, 0) is the bottom left, where a short list rests.</summary>
    public class ScrollRect : MonoBehaviour
    {
        public Vector2 normalizedPosition { get; set; } = new Vector2(0f, 0f);
    }
}
