using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BotTangoSerial;
using JalveVio.Core.Events;
using UnityEngine;

/// <summary>
/// The hardware menu's tests start the studio with its one default driver (master not live), and
/// build the menu's components as the scene holds them.
/// </summary>
public abstract class HardwareMenuTest : StudioTest
{
    protected HardwareMenuDriverDetails details;
    protected HardwareMenuDriverDetails_Name nameSection;
    protected HardwareMenuDriverDetails_Port portSection;
    protected HardwareMenuDriverDetails_StatusAndUpload statusSection;
    protected HardwareMenuDriverDetails_Advanced_CommsType commsSection;
    protected HardwareMenuDriverDetails_Advanced_CurveHandling curveSection;
    protected HardwareMenuDriverDetails_Advanced_DriverDetails driverSection;

    private readonly EventRecorder recorder;

    protected HardwareMenuTest()
    {
        StudioStart.Start(null);
        Frames(1);
        recorder = Make<EventRecorder>();
    }

    protected static SerialCommsManager Comms => SerialCommsManager.Instance;
    protected static StudioUndo Undo => StudioUndo.Instance;
    protected static SerialControllerMetaData Meta(SerialController controller) => Comms.controllerMetaData[controller];
    protected static SharedBottangoSerialAPIMetaData Shared(SerialController controller) => Meta(controller).communicationTypeMetaData.sharedSerialAPIMetadata;

    protected List<T> Heard<T>() where T : BaseEvent => recorder.heard.OfType<T>().ToList();

    protected GenericModalData LastModal() => Heard<UIEvent_ShowGenericModal>().LastOrDefault()?.genericModalData;

    /// <summary>
    /// Runs the action on each event from now on, as it is sent.
    /// </summary>
    protected void OnHeard(Action<BaseEvent> action) => recorder.then = action;

    /// <summary>
    /// The spawners of the generic modal and of the board picker, each with its menu template.
    /// </summary>
    internal static void BuildSpawners()
    {
        Wire(Make<MenuSpawner_GenericModal>(), "menuTemplate", Build<GenericModalMenu>());
        Wire(Make<MenuSpawner_ArduinoUploadType>(), "menuTemplate", Build<ArduinoUploadTypeMenu>());
    }

    internal static T Shown<T>() => UnityEngine.Object.FindObjectOfType<T>();

    /// <summary>
    /// Builds a T on a hidden object (or under a given parent) as the scene holds it: each unset
    /// serialized field of an object or component type gets a child object of its own, filled the
    /// same way a few levels down; a list of components gets six.
    /// </summary>
    internal static T Build<T>(Transform parent = null, int depth = 3) where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        else
        {
            go.SetActive(false);
        }
        return (T)Fill(go.AddComponent<T>(), depth);
    }

    private static Component Fill(Component component, int depth)
    {
        for (Type type = component.GetType(); type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if ((!field.IsPublic && !field.IsDefined(typeof(SerializeField))) || field.GetValue(component) != null)
                {
                    continue;
                }
                Type fieldType = field.FieldType;
                if (fieldType == typeof(GameObject))
                {
                    GameObject child = new GameObject(field.Name);
                    child.transform.SetParent(component.transform, false);
                    field.SetValue(component, child);
                }
                else if (typeof(Component).IsAssignableFrom(fieldType) && !fieldType.IsAbstract && depth > 0)
                {
                    field.SetValue(component, Child(component.transform, fieldType, field.Name, depth - 1));
                }
                else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>) && typeof(Component).IsAssignableFrom(fieldType.GetGenericArguments()[0]))
                {
                    IList list = (IList)Activator.CreateInstance(fieldType);
                    for (int i = 0; i < 6; i++)
                    {
                        list.Add(Child(component.transform, fieldType.GetGenericArguments()[0], field.Name + i, depth - 1));
                    }
                    field.SetValue(component, list);
                }
            }
        }
        return component;
    }

    private static Component Child(Transform parent, Type type, string name, int depth)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        Component component = (Component)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(child, null);
        return Fill(component, depth);
    }

    /// <summary>
    /// The driver details panel with its six sections, as the configure view holds it.
    /// </summary>
    protected HardwareMenuDriverDetails BuildDetails(Transform parent = null)
    {
        details = Build<HardwareMenuDriverDetails>(parent);
        nameSection = Build<HardwareMenuDriverDetails_Name>(details.transform);
        portSection = Build<HardwareMenuDriverDetails_Port>(details.transform);
        statusSection = Build<HardwareMenuDriverDetails_StatusAndUpload>(details.transform);
        commsSection = Build<HardwareMenuDriverDetails_Advanced_CommsType>(details.transform);
        curveSection = Build<HardwareMenuDriverDetails_Advanced_CurveHandling>(details.transform);
        driverSection = Build<HardwareMenuDriverDetails_Advanced_DriverDetails>(details.transform);
        Wire(details, "sectionParents", new List<Component> { nameSection, portSection, statusSection, commsSection, curveSection, driverSection }.Select(section => section.gameObject).ToList());
        UnityEngine.Object.Destroy(Get<Component>(nameSection, "parentHWDetails").gameObject);
        UnityEngine.Object.Destroy(Get<Component>(portSection, "statusParent").gameObject);
        Wire(nameSection, "parentHWDetails", details);
        Wire(portSection, "statusParent", statusSection);
        return details;
    }

    /// <summary>
    /// The details panel shown on its own, with the default driver.
    /// </summary>
    protected void ShowDetails()
    {
        BuildDetails().gameObject.SetActive(true);
    }

    /// <summary>
    /// Selects a driver as a click on its cell does, then lets the panel's animation reach its
    /// "refresh" event.
    /// </summary>
    protected void Select(SerialController controller)
    {
        EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(controller));
        details.OnAnimationEvent(null, "refresh");
    }

    internal static T Get<T>(object target, string field)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                return (T)info.GetValue(target);
            }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    /// <summary>
    /// Runs frames until the condition holds, or five seconds pass.
    /// </summary>
    protected static bool FramesUntil(Func<bool> condition)
    {
        DateTime until = DateTime.Now.AddSeconds(5);
        while (!condition() && DateTime.Now < until)
        {
            EngineLoop.Tick(0.05f);
            System.Threading.Thread.Sleep(5);
        }
        return condition();
    }

    private class EventRecorder : MonoBehaviour, IEventResponder
    {
        public readonly List<BaseEvent> heard = new List<BaseEvent>();
        public Action<BaseEvent> then;

        private void Awake() => EventsManager.Instance.RegisterResponder(this);

        public void HandleEvent(BaseEvent baseEvent)
        {
            heard.Add(baseEvent);
            then?.Invoke(baseEvent);
        }
    }
}
