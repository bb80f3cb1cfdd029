using JalveVio.Core.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The open project's settings, read from the "defaults" object of the project file.
/// </summary>
public class ProjectDefaults : MonoBehaviour, IEventResponder
{
    public class Defaults
    {
        [JsonProperty] public int apiPort;
        [JsonProperty] public bool liveOnLaunch;
        [JsonProperty] public string BoltKey = string.Empty;
    }

    private static ProjectDefaults _instance;
    public static ProjectDefaults Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<ProjectDefaults>();
            }
            return _instance;
        }
    }

    public Defaults defaults = new Defaults();

    /// <summary>
    /// A kit project is one made for a kit, named by its key.
    /// </summary>
    public bool BoltProject => !string.IsNullOrEmpty(defaults.BoltKey);

    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening || baseEvent is UIEvent_NewProjectLoaded)
        {
            defaults = new Defaults();
        }
        else if (baseEvent is UIEvent_FileOpened opened && opened.project["defaults"] is JObject saved)
        {
            defaults = saved.ToObject<Defaults>();
        }
    }
}
