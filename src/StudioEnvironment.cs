/*
 * Reports which kind of scene is open by checking the build index of each loaded scene, behind a
 * lazily found singleton.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class StudioEnvironment : MonoBehaviour
{
    public enum Envinronment
    {
        Studio,
        BuilderAssembly,
        Other
    }

    private static StudioEnvironment _instance;
    public static StudioEnvironment Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<StudioEnvironment>();
            }
            return _instance;
        }
    }

    public Envinronment CurrentEnvinronment
    {
        get
        {
            // Scenes are checked in SceneManager order and the first with build index 0 or 1
            // decides the answer; scenes with any other index are skipped, and Other is returned
            // only if none match.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                switch (s.buildIndex)
                {
                    case 0:
                        return Envinronment.Studio;
                    case 1:
                        return Envinronment.BuilderAssembly;
                }
            }
            return Envinronment.Other;
        }
    }

}
