using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the project's media effectors.
/// </summary>
public class MediaManager : MonoBehaviour
{
    private static MediaManager _instance;
    public static MediaManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<MediaManager>();
            }
            return _instance;
        }
    }

    private readonly List<BotMediaEffector> mediaEffectors = new List<BotMediaEffector>();

    public List<BotMediaEffector> GetAllMediaEffectors()
    {
        return new List<BotMediaEffector>(mediaEffectors);
    }
}
