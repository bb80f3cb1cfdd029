// Stand-in for the game engine's UnityEngine.SceneManagement (outside code, not rebuilt): one loaded scene, the studio.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int buildIndex, string name)
        {
            this.buildIndex = buildIndex;
            this.name = name;
        }

        public int buildIndex { get; }
        public string name { get; }
    }

    /// <summary>Reports the studio scene (build index 0, "Studio") as the only loaded scene.</summary>
    public static class SceneManager
    {
        public static int sceneCount => 1;

        public static Scene GetSceneAt(int index)
        {
            if (index != 0) throw new ArgumentException("Index out of range: " + index);
            return new Scene(0, "Studio");
        }
    }
}
