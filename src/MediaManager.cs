/*
 * Keeps the media effectors of the open project up to date through the events system. The
 * responder registers on Awake and unregisters on destroy. The list empties when a file is about
 * to open or a new project loads, and it refills from the opened file's saved media.
 * GetAllMediaEffectors hands out a new list, so adding to or removing from it leaves the stored
 * list as it is.
 */
using System.Collections.Generic;
using BotTangoSerial;
using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Holds the project's media effectors. An opened project file lists them under "media"; one that
/// plays on hardware is put on the driver its "driver" names, or on the default driver for it.
/// </summary>
public class MediaManager : MonoBehaviour, IEventResponder
{
    private static MediaManager _instance;
    public static MediaManager Instance
    {
        get
        {
            // Awake never sets the instance, so the first call searches the scene and later calls
            // reuse what it found.
            if (_instance == null)
            {
                _instance = FindObjectOfType<MediaManager>();
            }
            return _instance;
        }
    }

    private readonly List<BotMediaEffector> mediaEffectors = new List<BotMediaEffector>();

    private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

    private void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public List<BotMediaEffector> GetAllMediaEffectors()
    {
        return new List<BotMediaEffector>(mediaEffectors);
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ClearForFileOpening || baseEvent is UIEvent_NewProjectLoaded)
        {
            mediaEffectors.Clear();
        }
        else if (baseEvent is UIEvent_FileOpened opened && opened.project["media"] is JArray savedMedia)
        {
            foreach (JObject saved in savedMedia)
            {
                BotMediaEffector media = saved.ToObject<BotMediaEffector>();
                mediaEffectors.Add(media);
                if (media.playOnHardware)
                {
                    // The driver named on the effector is tried first, and the default controller
                    // for this effector is asked only when that lookup gives null.
                    SerialController controller = SerialCommsManager.Instance.GetControllerForControllerName(media.driver, true)
                        ?? SerialCommsManager.Instance.GetDefaultControllerForHardwareEffector(media, true, null);
                    media.RegisterWithSerialController(controller);
                }
            }
        }
    }
}
