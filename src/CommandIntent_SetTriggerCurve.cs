/*
 * Sends a single trigger event for one effector at a given time over serial, socket or relay
 * links, with an extra offset value. The first call builds the one command and marks the transfer
 * finished on any link type, and later calls return null. Reception completes only when
 * HandleResponse sees a ready response.
 */
using UnityEngine;
using BotTangoSerial;

public class CommandIntent_SetTriggerCurve : ICurveCommandIntent
{
    public string UniqueCommandID => SET_TRIGGER;
    private const string SET_TRIGGER = "sCT";
    public const string NAME = "Set Effector Trigger";

    private long curveTime;
    private string identifier;
    bool txCompleted = false;
    bool rxComplete = false;
    /// <summary>
    /// Sent unchanged after the start time; the two-argument constructor sets it to 0.
    /// </summary>
    private long offset;

    public CommandIntent_SetTriggerCurve(string identifier, long startTime)
    {
        this.identifier = identifier;
        this.curveTime = startTime;
        this.offset = 0;
    }
    public CommandIntent_SetTriggerCurve(string identifier, long startTime, long offset)
    {
        this.identifier = identifier;
        this.curveTime = startTime;
        this.offset = offset;
    }

    #region ICommandIntent
    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        if(txCompleted)
        {
            return null;
        }

        IExecutableCommand nextCommand = null;
        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:
                CommandConfiguration_BottangoSerialAPI configuration = commandConfiguration as CommandConfiguration_BottangoSerialAPI;
                // With offsetCurvesFromLastSync the start is sent relative to the last sync: 7400
                // with last sync 7000 gives 300.
                int curveStartTime = (int)(this.curveTime - (configuration.offsetCurvesFromLastSync ? configuration.GetLastSyncTime() : 0) );
                nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME, this,
                    SET_TRIGGER, identifier, curveStartTime, offset
                );
                break;
        }

        // Set on every link type, so a link that builds nothing still never gets this trigger
        // later.
        txCompleted = true;
        return nextCommand;
    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }

    public void SetForceSend()
    {
        // only one packet to send
    }
    #endregion

    #region ICommandResponseOwner
    public bool IsTxComplete => txCompleted;

    public bool IsRxComplete => rxComplete;

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        return BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
    }
    #endregion
}
