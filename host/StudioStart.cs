using System.Collections.Generic;
using System.IO;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Does the part of the engine and the studio scene: makes the scene's manager objects with their
/// components, then opens the project file (or starts an empty project) through the events the
/// managers listen to.
/// </summary>
public static class StudioStart
{
    public static void Start(string projectPath)
    {
        new GameObject("EventsManager").AddComponent<EventsManager>();
        new GameObject("LogManager").AddComponent<LogManager>();
        new GameObject("ProjectDefaults").AddComponent<ProjectDefaults>();
        new GameObject("StudioEnvironment").AddComponent<StudioEnvironment>();
        new GameObject("StreamingAssetManager").AddComponent<StreamingAssetManager>();
        new GameObject("StudioUndo").AddComponent<StudioUndo>();
        DynamixelModelManager models = new GameObject("DynamixelModelManager").AddComponent<DynamixelModelManager>();
        models.controlTables = JsonConvert.DeserializeObject<List<DynamixelControlTableDataObject>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "DynamixelControlTables.json")));
        new GameObject("SerialCommsManager").AddComponent<SerialCommsManager>();
        new GameObject("PartDepot").AddComponent<PartDepot>();
        new GameObject("MediaManager").AddComponent<MediaManager>();
        new GameObject("MovementManager").AddComponent<MovementManager>();
        new GameObject("AnimationManager").AddComponent<AnimationManager>();
        new GameObject("EventsDispatcherManager").AddComponent<EventsDispatcherManager>();
        new GameObject("ControlSchemeManager").AddComponent<ControlSchemeManager>();
        new GameObject("APIManager").AddComponent<JalveVio.Bottango.APIManager>();

        if (string.IsNullOrEmpty(projectPath))
        {
            EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
        }
        else
        {
            EventsManager.Instance.SendEvent(new UIEvent_ClearForFileOpening());
            EventsManager.Instance.SendEvent(new UIEvent_FileOpened(JObject.Parse(File.ReadAllText(projectPath))));
        }
        SerialCommsManager.Instance.SetLive(ProjectDefaults.Instance.defaults.liveOnLaunch);
        Event_AppStart.CastEvent(new Event_AppStartArguments());
        // The scene's Start calls run before the first frame; the REST API makes its handlers there.
        EngineLoop.Tick();
        if (ProjectDefaults.Instance.defaults.apiPort > 0)
        {
            JalveVio.Bottango.APIManager.Instance.StartServer();
        }
        BotTangoSerial.Utils.Log($"Studio started: {(string.IsNullOrEmpty(projectPath) ? "new project" : projectPath)}");
    }
}
