/*
 * Sends a single on-or-off switch for one effector at a given time over serial, socket or relay
 * links. The first call builds the one command and marks the transfer finished on any link type;
 * every later call returns null. Reception completes only through HandleResponse.
 */
using UnityEngine;
using BotTangoSerial;

public class CommandIntent_SetOnOffCurve : ICurveCommandIntent
{
    public string UniqueCommandID => SET_ONOFF;
    private const string SET_ONOFF = "sCO";
    public const string NAME = "Set Effector On Off";

    /// <summary>
    /// Start time as given to the constructor, before any sync offset is removed.
    /// </summary>
    private long curveTime;
    private string identifier;
    private bool on;
    bool txCompleted = false;
    bool rxComplete = false;
    

    public CommandIntent_SetOnOffCurve(string identifier, long startTime, bool on)
    {
        this.identifier = identifier;
        this.curveTime = startTime;
        this.on = on;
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
                // With offsetCurvesFromLastSync the time is sent relative to the last sync: 5200
                // with last sync 5000 gives 200. The result is cast to int, dropping the high bits
                // of very large values.
                int curveStartTime = (int)(this.curveTime - (configuration.offsetCurvesFromLastSync ? configuration.GetLastSyncTime() : 0) );
                nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME, this,
                    SET_ONOFF, identifier, curveStartTime, on
                );
                break;
        }

        // Set even on link types that build nothing, so those calls give null and never retry.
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
