/*
 * Wraps a log line and sorts it into a type by its opening characters. The checks run in order and
 * are case sensitive. "<<" marks incoming, two spaces then ">>" outgoing, "ERR" or "ASSERTION
 * FAILED:" an error, and "WARN" a warning. Anything else, such as "Error: x", becomes a plain log
 * entry.
 */
using System;
using UnityEngine;

public class LogMessage
{
    public string message;

    public MessageType messageType;

    public enum MessageType
    {
        /// <summary>
        /// Incoming is fixed at 0, so the other types follow as 1 to 4.
        /// </summary>
        Incoming = 0,
        Outgoing,
        Log,
        Error,
        Warning
    }

    public LogMessage(string message)
    {
        this.message = message;

        if (message.StartsWith("<<"))
        {
            messageType = MessageType.Incoming;
        }
        else if (message.StartsWith("  >>"))
        {
            messageType = MessageType.Outgoing;
        }
        else if (message.StartsWith("ERR") || message.StartsWith("ASSERTION FAILED:"))
        {
            messageType = MessageType.Error;
        }
        else if (message.StartsWith("WARN"))
        {
            messageType = MessageType.Warning;
        }
        else
        {
            messageType = MessageType.Log;
        }
    }
}
