/*
 * Sends one synchronised command, split into pieces no longer than the configured maximum length
 * on serial-type links. Each call hands out the next piece. A counter of pieces awaiting a good
 * response decides when reception is complete. On Dynamixel links the unsplit command goes out in
 * one call, and no reply is awaited.
 */
using System.Collections.Generic;
using BotTangoSerial;
using UnityEngine;

public class CommandIntent_SyncronizedCurveCommandWrapper : ICommandIntent
{
    bool txComplete = false;
    bool rxComplete = false;
    public ISyncronizableExecutableCommandBase syncWrapperCommand = null;
    bool split = false;
    /// <summary>
    /// Filled by the first split and consumed from the front, one piece per call.
    /// </summary>
    List<ISyncronizableExecutableCommandBase> dividedSyncWrapperCommands;
    /// <summary>
    /// Pieces sent whose good response hasn't arrived yet.
    /// </summary>
    int okCountOutstanding = 0;

    public bool IsTxComplete => txComplete;

    public bool IsRxComplete => rxComplete;

    public string UniqueCommandID => string.Empty;

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }

    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        if(communicationType == SerialCommunicationType.Dynamixel)
        {
            rxComplete = true;
            txComplete = true;
            return syncWrapperCommand;
        }

        if (!split)
        {
            // Splitting happens once, on the first non-Dynamixel call; later calls reuse the list.
            dividedSyncWrapperCommands = syncWrapperCommand.Split(commandConfiguration.MaxCommandLength);
            split = true;
        }
        if (dividedSyncWrapperCommands.Count > 0)
        {
            var current = dividedSyncWrapperCommands[0];
            dividedSyncWrapperCommands.RemoveAt(0);
            // Each chunk sent expects one good response, so reception is open again until it comes.
            okCountOutstanding++;
            rxComplete = false;
            // Transfer completes when the last piece is handed out, not when it is answered.
            if(dividedSyncWrapperCommands.Count == 0)
            {
                txComplete = true;
            }
            return current;
        }
        return null;
    }

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        bool responseGood = false;
        BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out responseGood);
        // Good responses count down only while pieces are awaiting one. A response arriving when
        // none are outstanding is not claimed, and reception completes when the count reaches 0.
        if (responseGood && okCountOutstanding > 0)
        {
            okCountOutstanding--;
            if(okCountOutstanding == 0)
            {
                rxComplete = true;
            }
            return true;
        }
        return false;
    }
}
