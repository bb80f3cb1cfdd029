/*
 * Sends one time-sync stamp and passes the same stamp to the controller given at construction. On
 * Dynamixel links no command is built and reception completes at once. The first call marks the
 * transfer finished on any link.
 */
using BotTangoSerial;
using UnityEngine;


public class CommandIntent_SyncTime : ICommandIntent
{
    public string UniqueCommandID => TIME_SYNC;
    private const string TIME_SYNC = "tSYN";
    private const string NAME = "Time Sync";

    private SerialController controllerToNotifyOnTimeSync;
    bool txCompleted = false;
    bool rxComplete = false;

    public CommandIntent_SyncTime(SerialController controllerToNotifyOnTimeSync)
    {
        this.controllerToNotifyOnTimeSync = controllerToNotifyOnTimeSync;
    }

    #region ICommandIntent
    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        IExecutableCommand nextCommand = null;
        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:
                // The stamp is read once, so the value sent and the value reported to the
                // controller are the same.
                long timeStamp = SerialTime.Now;
                nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME, this, TIME_SYNC, timeStamp);
                controllerToNotifyOnTimeSync.SetLastTimeSyncMS(timeStamp);
                break;
            case SerialCommunicationType.Dynamixel:
                // No sync command exists for this link, so there is no reply to wait for.
                rxComplete = true;
                break;
        }
        txCompleted = true;
        return nextCommand;
    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }
    #endregion

    #region ICommandResponseOwner
    public bool IsTxComplete => txCompleted;

    public bool IsRxComplete => rxComplete;

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        // After reception is complete, further responses are not claimed.
        if (rxComplete)
        {
            return false;
        }
        return BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
    }
    #endregion
}
