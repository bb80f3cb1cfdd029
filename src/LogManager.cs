using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using JalveVio.Core.Events;
using UnityEngine;

/// <summary>
/// The studio's log. Lines may come from any thread; they join logMessages on the next frame,
/// each announced with a UIEvent_LogUpdated, unless the log is frozen while it is written out.
/// </summary>
public class LogManager : MonoBehaviour
{
    private static LogManager _instance;
    public static LogManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<LogManager>();
            }
            return _instance;
        }
    }

    public List<LogMessage> logMessages = new List<LogMessage>();

    private readonly ConcurrentQueue<LogMessage> pendingMessages = new ConcurrentQueue<LogMessage>();
    private bool frozen;

    private void Awake()
    {
        _instance = this;
    }

    public void Log(string message, long time = 0)
    {
        Console.WriteLine($"[{time}] {message}");
        pendingMessages.Enqueue(new LogMessage(message));
    }

    public void Clear()
    {
        logMessages.Clear();
    }

    public void FreezeForFileOutput(bool freeze)
    {
        frozen = freeze;
    }

    private void Update()
    {
        while (!frozen && pendingMessages.TryDequeue(out LogMessage message))
        {
            logMessages.Add(message);
            if (EventsManager.Instance != null)
            {
                EventsManager.Instance.SendEvent(new UIEvent_LogUpdated(message));
            }
        }
    }
}
