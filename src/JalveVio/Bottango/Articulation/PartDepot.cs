using System;
using System.Collections.Generic;
using System.Linq;
using BotTangoSerial;
using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// Holds the project's parts. An opened project file lists them under "parts", each naming its
    /// kind in "type" (a part class, such as "Motor"); an effector part is put on the driver its
    /// "driver" names, or on the default driver for it.
    /// </summary>
    public class PartDepot : MonoBehaviour, IEventResponder
    {
        private static PartDepot _instance;
        public static PartDepot Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<PartDepot>();
                }
                return _instance;
            }
        }

        private readonly List<Part> parts = new List<Part>();

        private void Awake() => EventsManager.Instance.RegisterResponder(this, true);

        private void OnDestroy()
        {
            if (EventsManager.Instance != null)
            {
                EventsManager.Instance.RegisterResponder(this, false);
            }
        }

        public List<Part> GetAllParts()
        {
            return new List<Part>(parts);
        }

        public List<T> GetParts<T>() where T : Part
        {
            return parts.OfType<T>().ToList();
        }

        /// <summary>
        /// The parts above the part, from the top-level part down to its direct parent, read from the
        /// hierarchy of their views.
        /// </summary>
        public List<Part> GetAllParentsInAscendingOrderOfPart(Part part)
        {
            List<Part> parents = new List<Part>();
            for (Transform parent = part.partView.transform.parent; parent != null; parent = parent.parent)
            {
                PartView parentView = parent.GetComponent<PartView>();
                if (parentView != null)
                {
                    parents.Insert(0, parentView.part);
                }
            }
            return parents;
        }

        public void HandleEvent(BaseEvent baseEvent)
        {
            if (baseEvent is UIEvent_ClearForFileOpening || baseEvent is UIEvent_NewProjectLoaded)
            {
                parts.Clear();
            }
            else if (baseEvent is UIEvent_FileOpened opened && opened.project["parts"] is JArray savedParts)
            {
                foreach (JObject savedPart in savedParts)
                {
                    AddPart(savedPart);
                }
                // A kit project's saved calibration is applied once its servos are there.
                if (opened.project["boltCalibration"] is JObject savedCalibration && ProjectDefaults.Instance.BoltProject)
                {
                    SerializedBoltCalibrationPreference calibration = savedCalibration.ToObject<SerializedBoltCalibrationPreference>();
                    if (calibration.boltKey == ProjectDefaults.Instance.defaults.BoltKey)
                    {
                        calibration.Apply();
                    }
                }
            }
        }

        private void AddPart(JObject savedPart)
        {
            string typeName = (string)savedPart["type"];
            Type partType = typeof(Part).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(Part).IsAssignableFrom(t) && !t.IsAbstract);
            if (partType == null)
            {
                Utils.Log("WARN: unknown part type " + typeName);
                return;
            }

            Part part = (Part)savedPart.ToObject(partType);
            parts.Add(part);
            if (part is EffectorPart effector)
            {
                SerialController controller = SerialCommsManager.Instance.GetControllerForControllerName(effector.driver, true)
                    ?? SerialCommsManager.Instance.GetDefaultControllerForHardwareEffector(effector, true, null);
                effector.RegisterWithSerialController(controller);
            }
        }
    }
}
