/*
 * Supplies the fixed command code and display name for a message-only stop command.
 */
using UnityEngine;
using BotTangoSerial;

public class CommandIntent_Stop : AbstractMessageOnlyCommandIntent
{
    protected override string GetCommandCode()
    {
        return "STOP";
    }

    protected override string GetName()
    {
        return "Stop";
    }
}
