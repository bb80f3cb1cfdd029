/*
 * Keeps one port row per port name reported by SerialPortsUtility. A coroutine re-enumerates ports
 * every half second while enabled. Each pass destroys rows for ports that disappeared and clones
 * the hidden template for new ones, placing each at its port's index in the enumeration. The list
 * remembers whether a port indication is active so rows appearing mid-indication join it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BotTangoSerial;
using JalveVio.Bottango.UI;

public class HardwareMenuPortsList : MonoBehaviour, JalveVio.Core.Events.IEventResponder
{
    public HardwareMenuPortCell portCellTemplate;

    private Dictionary<string, HardwareMenuPortCell> stringsToPortCells = new Dictionary<string, HardwareMenuPortCell>();
    /// <summary>
    /// Seconds between port re-enumerations.
    /// </summary>
    private const float portCellUpdateTickTime = 0.5f;
    private Coroutine updatePortsListCoroutine;

    bool indicationInProgress;
    System.Action<string> indicationActionToPass;

    public void Awake()
    {
        JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, true);
    }

    public void OnEnable()
    {
        // A new coroutine starts on each enable; the handle is what OnDestroy stops.
        updatePortsListCoroutine = StartCoroutine(UpdatePortsListCoroutine());
    }

    public void Configure()
    {
        // Hides the template before the first build so it is never shown as a port.
        portCellTemplate.gameObject.SetActive(false);
        UpdatePortsList();  
    }

    private void OnDestroy()
    {
        if (updatePortsListCoroutine != null)
        {
            StopCoroutine(updatePortsListCoroutine);
            updatePortsListCoroutine = null;
        }
        if (JalveVio.Core.Events.EventsManager.Instance != null)
        {
            JalveVio.Core.Events.EventsManager.Instance.RegisterResponder(this, false);
        }
    }

    public void HandleEvent(JalveVio.Core.Events.BaseEvent baseEvent)
    {
        if(baseEvent is UIEvent_PortIndicationBegun beginEvent)
        {
            // Kept so rows created during this indication receive the same callback.
            indicationInProgress = true;
            indicationActionToPass = beginEvent.onIndication;
        }        
        else if (baseEvent is UIEvent_PortIndicationEnd)
        {
            // The stored callback is left in place, but indicationInProgress stops it from being
            // passed on.
            indicationInProgress = false;
        }
    }

    private void UpdatePortsList()
    {
        portCellTemplate.gameObject.SetActive(true);
        // Enumerated once per pass so the remove and add steps see the same list.
        List<string> allPortsPaths = SerialPortsUtility.GetAllPossiblePorts();

        //remove 
        List<string> portsNoLongerPresent = new List<string>();
        // Collected first because removing entries while enumerating Keys would throw.
        foreach (var portPath in stringsToPortCells.Keys)
        {
            if (!allPortsPaths.Contains(portPath))
            {
                portsNoLongerPresent.Add(portPath);
            }
        }
        foreach (var port in portsNoLongerPresent)
        {
            GameObject.Destroy(stringsToPortCells[port].gameObject);
            stringsToPortCells.Remove(port);
        }

        //add 
        foreach (var portPath in allPortsPaths)
        {
            if (!stringsToPortCells.ContainsKey(portPath))
            {
                HardwareMenuPortCell portCell = GameObject.Instantiate(portCellTemplate, portCellTemplate.transform.parent, true);
                // Orders the new row by the port's index in the enumeration; for example, the
                // third port gets sibling index 2.
                portCell.gameObject.transform.SetSiblingIndex(allPortsPaths.IndexOf(portPath));
                portCell.Configure(portPath);

                // New rows join an indication already under way; existing rows got it from the
                // begin event directly.
                if(indicationInProgress)
                {
                    portCell.ShowIndication(indicationActionToPass);
                }

                stringsToPortCells.Add(portPath, portCell);
            }
        }
        portCellTemplate.gameObject.SetActive(false);

    }

    private IEnumerator UpdatePortsListCoroutine()
    {
        while(true)
        {
            UpdatePortsList();
            // Repeats until the coroutine is stopped, rebuilding immediately on start and then
            // every portCellUpdateTickTime seconds.
            yield return new WaitForSeconds(portCellUpdateTickTime);
        }
    }
}
