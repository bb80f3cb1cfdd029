/*
 * Shows the shared log as a scrolling list of at most 250 cells, adds a cell for each log-updated
 * event, and can write the full log to a text file or clear it. Configure builds cells for the
 * newest 250 messages and shows a notice when older ones are left out. It then registers for
 * events and pins the view to the bottom. While pinned, LateUpdate keeps the scroll at the bottom
 * as cells arrive; OnScroll unpins when the user scrolls up and re-pins at the bottom.
 */
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using JalveVio.Core.Events;
using JalveVio.Bottango.UI;
using JalveVio.Bottango;
using ArduinoUploader;
using BotTangoSerial;

public class HardwareLogMenu : MonoBehaviour, IEventResponder
{
    [SerializeField] HardwareLogCell driverLogCellTemplate;
    Queue<GameObject> spawnedObjects = new Queue<GameObject>();
    [SerializeField] ScrollRect scrollRect;
    [SerializeField] GameObject truncatedMessage;

    bool lockToBottom = false;
    
    public void Configure()
    {
        // The template is made active only while cloning, so each clone starts active; it is then
        // hidden again so the template never shows as a row itself.
        driverLogCellTemplate.gameObject.SetActive(true);
        int startIndex = 0;
        if(LogManager.Instance.logMessages.Count > 250)
        {
            // E.g. 300 messages give a start index of 50, so messages 50 to 299 get cells.
            startIndex = LogManager.Instance.logMessages.Count - 250;
            truncatedMessage.SetActive(true);
        }
        else
        {
            truncatedMessage.SetActive(false);
        }

        for (int i = startIndex; i < LogManager.Instance.logMessages.Count; i++)
        {
            AddCell(LogManager.Instance.logMessages[i]);
        }
        driverLogCellTemplate.gameObject.SetActive(false);

        EventsManager.Instance.RegisterResponder(this, true);

        scrollRect.normalizedPosition = new Vector2(0f, 0f);
        lockToBottom = true;
    }

    public void OnDestroy()
    {
        if(EventsManager.Instance != null)
            EventsManager.Instance.RegisterResponder(this, false);
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if(baseEvent is UIEvent_LogUpdated logEvent)
        {
            driverLogCellTemplate.gameObject.SetActive(true);
            AddCell(logEvent.newMessage);
            driverLogCellTemplate.gameObject.SetActive(false);
        }
    }

    public void ChangeLock(bool locked)
    {
        lockToBottom = locked;
    }

    public void SaveLog()
    {
        System.Action<string> saveLogCB = (string returnedPath) =>
        {
            if(returnedPath != string.Empty)
            {

                try
                {
                    // The log is frozen for the write and unfrozen in finally, whether the write
                    // succeeds or throws.
                    LogManager.Instance.FreezeForFileOutput(true);
                    using StreamWriter writer = new StreamWriter(returnedPath, false, System.Text.Encoding.UTF8, 1024 * 64);
                    StringBuilder sb = new StringBuilder();

                    foreach(LogMessage message in LogManager.Instance.logMessages)
                    {
                        sb.Append(message.message);
                        sb.Append("\r\n");
                    }
                    writer.WriteLine(sb);
                    writer.Close();
                }
                catch (System.Exception e)
                {
                    LogManager.Instance.FreezeForFileOutput(false);
                    EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(new GenericModalData("Log Save Failed", $"Unable to save the log: {e.Message}")));
                }
                finally
                {
                    LogManager.Instance.FreezeForFileOutput(false);
                }
            }
        };

        FileBrowserSingleton.Instance.SaveFile("BottangoDriverLog", "txt", saveLogCB);
    }

    public void LateUpdate()
    {
        if(lockToBottom)
        {
            // Only positions above 0.001 are reset, the same threshold OnScroll uses to decide the
            // view is at the bottom.
            if(scrollRect.normalizedPosition.y > 0.001)
            {
                scrollRect.normalizedPosition = new Vector2(0f, 0f);
            }
        }
    }

    public void AddCell(LogMessage message)
    {
        HardwareLogCell spawnedCell = Instantiate<HardwareLogCell>(driverLogCellTemplate, driverLogCellTemplate.transform.parent);
        spawnedCell.Configure(message);
        spawnedObjects.Enqueue(spawnedCell.gameObject);
        // Oldest cells are destroyed first, so at most 250 stay on screen, matching the cap
        // Configure uses.
        while(spawnedObjects.Count > 250)
        {
            Destroy(spawnedObjects.Dequeue());
        }
    }

    public void OnScroll()
    {
        if(scrollRect.normalizedPosition.y <= 0.001f)
        {
            lockToBottom = true;
        }
        else
        {
            lockToBottom = false;
        }
    }

    public void Clear()
    {
        // This removes the log's messages and every shown cell; the truncated notice is left as it
        // is.
        LogManager.Instance.Clear();
        while(spawnedObjects.Count > 0)
        {
            Destroy(spawnedObjects.Dequeue());
        }
    }
}
