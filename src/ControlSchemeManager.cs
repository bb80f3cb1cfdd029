/*
 * Keeps one scene component that holds the active control scheme and updates it from events. It
 * registers for events on Awake and deregisters on destroy. Clearing for a file opening or loading
 * a new project drops the scheme, and an opened file's JSON scheme object is turned into a fresh
 * ControlScheme.
 */
using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Holds the active control scheme: the one an opened project file gives under "controlScheme", or
/// none.
/// </summary>
public class ControlSchemeManager : MonoBehaviour, IEventResponder
{
    private static ControlSchemeManager _instance;
    public static ControlSchemeManager Instance
    {
        get
        {
            if (_instance == null)
            {
                // This is a lazy scene search. If no component exists, null is returned and the
                // search runs again on the next access.
                _instance = FindObjectOfType<ControlSchemeManager>();
            }
            return _instance;
        }
    }

    public ControlScheme activeControlScheme { get; private set; }

    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    private void OnDestroy()
    {
        // Deregistration is skipped when no events manager is found, for example if it was
        // destroyed first.
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening || baseEvent is UIEvent_NewProjectLoaded)
        {
            activeControlScheme = null;
        }
        else if (baseEvent is UIEvent_FileOpened opened && opened.project["controlScheme"] is JObject saved)
        {
            activeControlScheme = saved.ToObject<ControlScheme>();
        }
    }
}
