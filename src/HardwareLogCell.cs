/*
 * Styles one log row by message type. It picks the text colour, shows the matching icon, strips
 * arrow markers or a stack trace from the text, and indents it with leading spaces. Types outside
 * the five checked keep the default colour and show no icon.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class HardwareLogCell : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI text;
    [SerializeField] Color logColor = Color.white;
    [SerializeField] Color errColor = Color.white;
    [SerializeField] Color inColor = Color.white;
    [SerializeField] Color outColor = Color.white;
    [SerializeField] Color warnColor = Color.white;

    [SerializeField] GameObject errImage;
    [SerializeField] GameObject logImage;
    [SerializeField] GameObject inImage;
    [SerializeField] GameObject outImage;
    [SerializeField] GameObject warnImage;

    public void Configure(LogMessage message)
    {
        string msgString = message.message;
        if (message.messageType == LogMessage.MessageType.Log)
        {
            text.color = logColor;
            logImage.SetActive(true);
        }
        else if(message.messageType == LogMessage.MessageType.Error)
        {
            text.color = errColor;
            errImage.SetActive(true);

            // Everything from the first "trace" onward is dropped; e.g. "Failed: see stack trace
            // here" becomes "Failed: see stack ".
            if(msgString.Contains("trace"))
            {
                int stackTraceIndex = msgString.IndexOf("trace");
                msgString = msgString.Remove(stackTraceIndex);
            }
        }
        else if(message.messageType == LogMessage.MessageType.Incoming)
        {
            text.color = inColor;

            // Incoming and outgoing messages must contain their arrow: without it, IndexOf returns
            // -1 and Remove throws.
            int arrowIndex = msgString.IndexOf("<<");
            msgString = msgString.Remove(arrowIndex, 2);
            inImage.SetActive(true);
        }
        else if (message.messageType == LogMessage.MessageType.Outgoing)
        {
            text.color = outColor;
            int arrowIndex = msgString.IndexOf(">>");
            // The character before ">>", the arrow and the character after it are all removed,
            // e.g. "a >> b" becomes "ab"; incoming messages lose only the "<<" itself.
            msgString = msgString.Remove(arrowIndex - 1, 4);
            outImage.SetActive(true);
        }
        else if (message.messageType == LogMessage.MessageType.Warning)
        {
            text.color = warnColor;
            warnImage.SetActive(true);
        }

        text.text = "      " + msgString;
    }
}
