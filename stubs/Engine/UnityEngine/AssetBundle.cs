// Stand-in for the game engine's AssetBundle (outside code, not rebuilt): opens nothing, only tracks which bundle files are loaded.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// A loaded bundle file. As in the engine, a missing file or a file already loaded gives null, and an unloaded
    /// bundle compares equal to null.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private static readonly HashSet<string> s_Loaded = new HashSet<string>();
        private string m_Path;

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            string full = string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);
            if (string.IsNullOrEmpty(full) || !File.Exists(full))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            lock (s_Loaded)
            {
                if (!s_Loaded.Add(full))
                {
                    Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }
            return new AssetBundle { name = Path.GetFileName(full), m_Path = full };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (s_Loaded) s_Loaded.Remove(m_Path);
            m_Destroyed = true;
        }

        internal static void UnloadAllBundles()
        {
            lock (s_Loaded) s_Loaded.Clear();
        }
    }
}
