/*
 * Keeps one driver cell per controller known to the comms manager and rebuilds the set when a
 * controller is created or destroyed. Each pass destroys cells for vanished controllers, then
 * clones the hidden template for new ones. A new cell is selected if it matches the last
 * controller-selected event or is the default controller.
 */
using System.Collections.Generic;
using UnityEngine;
using BotTangoSerial;
using JalveVio.Core.UI;
using JalveVio.Bottango.UI;

public class HardwareMenuDriversList : MonoBehaviour, JalveVio.Core.Events.IEventResponder
{
    [SerializeField] private HardwareMenuDriverCell controllerCellTemplate;

    /// <summary>
    /// Lets a pass tell which controllers already have a cell, so existing cells and their state
    /// survive a rebuild.
    /// </summary>
    private Dictionary<SerialController, HardwareMenuDriverCell> controllersToCells = new Dictionary<SerialController, HardwareMenuDriverCell>();
    /// <summary>
    /// False until the first UpdateDriverList finishes.
    /// </summary>
    bool initialBuild;
    private void Awake()
    {
        // The template itself never appears as a driver row.
        controllerCellTemplate.gameObject.SetActive(false);
        JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, true);
    }
    private void OnDestroy()
    {
        if (JalveVio.Core.Events.EventsManager.Instance != null)
        {
            JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void Configure()
    {
        UpdateDriverList();
    }

    public void HandleEvent(JalveVio.Core.Events.BaseEvent baseEvent)
    {
        if(baseEvent is UIEvent_ControllerCreated || baseEvent is UIEvent_ControllerDestroyed)
        {
            UpdateDriverList();
        }
    }

    private void UpdateDriverList()
    {
        // The template is active while cloning so the clones start active; it is hidden again at
        // the end.
        controllerCellTemplate.gameObject.SetActive(true);
        //remove cells
        List<SerialController> controllersNoLongerPresent = new List<SerialController>();
        // Removals are gathered first because removing from the dictionary while enumerating its
        // Keys would throw.
        foreach (var controller in controllersToCells.Keys)
        {
            if(!SerialCommsManager.Instance.GetAllControllers().Contains(controller))
            {
                controllersNoLongerPresent.Add(controller);
            }
        }
        foreach (var controller in controllersNoLongerPresent)
        {
            GameObject.Destroy(controllersToCells[controller].gameObject);
            controllersToCells.Remove(controller);
        }

        //add cells
        var lastSelectedControlElementEvent = JalveVio.Core.Events.EventsManager.Instance.GetLastSentEvent<UIEvent_ControllerSelected>();
        
        foreach (var controller in SerialCommsManager.Instance.GetAllControllers())
        {
            if(!controllersToCells.ContainsKey(controller))
            {
                // Clones go under the template's parent, appended after the existing cells.
                HardwareMenuDriverCell controlCell = GameObject.Instantiate(controllerCellTemplate, controllerCellTemplate.transform.parent, true);
                controlCell.Configure(controller);

                controllersToCells.Add(controller, controlCell);

                // On the first build, or when no selection event exists, the default controller's
                // cell is selected. On later builds, only a cell matching the last selected
                // controller is selected.
                if (lastSelectedControlElementEvent != null && initialBuild)
                {
                    if(lastSelectedControlElementEvent.controller == controller)
                    {
                        controlCell.SetSelected(true);
                    }
                }

                else if (controller == SerialCommsManager.Instance.GetDefaultController())
                {
                    controlCell.SetSelected(true);
                }
            }
        }

        initialBuild = true;
        controllerCellTemplate.gameObject.SetActive(false);
    }

}
