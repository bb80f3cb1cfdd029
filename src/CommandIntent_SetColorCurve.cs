/*
 * Sends an RGB fade for one effector over serial, socket or relay links, either streaming
 * interpolated colours at a capped rate or uploading the whole fade in one command. Colour
 * channels held as 0..1 values are sent as 0..255 integers. Once txCompleted is set every later
 * call returns null, and Dynamixel links never get a command from here.
 */
using BotTangoSerial;
using UnityEngine;

public class CommandIntent_SetColorCurve : ICurveCommandIntent
{
    /// <summary>
    /// Always reports the colour-curve code, even when the instant form is sent.
    /// </summary>
    public string UniqueCommandID => SET_CURVE_COLOR;

    private const string SET_CURVE_COLOR = "sCC";
    private static string SET_INSTANTCURVE_COLOR = "sCCI";
    public const string NAME_COLOR = "Set Effector Color";
    public const string NAME_INSTANT = "Set Instant Effector Color";

    private string identifier;
    private ColorCurve curve;

    bool txCompleted = false;
    bool rxComplete = false;
    bool forceSend = false;
    /// <summary>
    /// Time of the last streamed colour, used for the rate gap; it only moves when a command is
    /// built.
    /// </summary>
    private long lastInstantOnlySendTime = 0;
    /// <summary>
    /// The -1 starting values lie outside 0..255, so the first computed colour always counts as a
    /// change.
    /// </summary>
    int lastSentR = -1;
    int lastSentG = -1;
    int lastSentB = -1;

    public CommandIntent_SetColorCurve(string identifier, ColorCurve curve)
    {
        this.identifier = identifier;
        this.curve = curve;
    }

    #region ICommandIntent
    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        if (txCompleted)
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

                if (configuration.DriverCurveStrategy == DriverCurveStrategy.JITInstant)
                {
                    int targetHz = 1;
                    if (commandConfiguration.InstantOnlyTargetHz > 0)
                    {
                        targetHz = commandConfiguration.InstantOnlyTargetHz;
                    }
                    // Same pacing as other streamed curves: 1000 / targetHz ms with integer
                    // division, and 1 Hz when no positive rate is set.
                    if (forceSend || timeInMS - lastInstantOnlySendTime >= 1000 / targetHz)
                    {
                        int r255, g255, b255;

                        if (timeInMS <= curve.EndTime && timeInMS >= curve.StartTime)
                        {
                            // The fraction of the fade elapsed: start 1000, end 2000 and time 1250
                            // give 0.25. A red channel fading from 0 to 1 then gives 255 × 0.25 =
                            // 63.75, which rounds to 64.
                            float lerpValue = Mathf.InverseLerp(curve.StartTime, curve.EndTime, timeInMS);
                            r255 = Mathf.RoundToInt(255 * Mathf.Lerp(curve.startColor.r, curve.endColor.r, lerpValue));
                            g255 = Mathf.RoundToInt(255 * Mathf.Lerp(curve.startColor.g, curve.endColor.g, lerpValue));
                            b255 = Mathf.RoundToInt(255 * Mathf.Lerp(curve.startColor.b, curve.endColor.b, lerpValue));
                        }
                        else
                        {
                            // Before the fade begins nothing is sent, so the light keeps its colour
                            // until the start colour is due.
                            if (timeInMS < curve.StartTime)
                            {
                                // Before the fade begins nothing is built, and the rate gap stays
                                // open.
                                return null;
                            }
                            if (timeInMS > curve.EndTime)
                            {
                                // Past the end the transfer is marked finished, and the end colour
                                // below is still sent if it differs from the last one sent.
                                txCompleted = true;
                            }
                            r255 = Mathf.RoundToInt(255 * curve.endColor.r);
                            g255 = Mathf.RoundToInt(255 * curve.endColor.g);
                            b255 = Mathf.RoundToInt(255 * curve.endColor.b);
                        }

                        // A colour that matches on all three channels and isn't forced builds
                        // nothing and leaves the send time alone, so the next call checks again at
                        // once.
                        if (r255 != lastSentR ||
                            g255 != lastSentG ||
                            b255 != lastSentB ||
                            forceSend)
                        {
                            lastSentR = r255;
                            lastSentG = g255;
                            lastSentB = b255;

                            // The colour commands carry no precision or timestamp options; only
                            // the identifier and three channels.
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this,
                                SET_INSTANTCURVE_COLOR, identifier, r255, g255, b255
                            );

                            lastInstantOnlySendTime = timeInMS;
                            forceSend = false;
                        }
                    }
                }
                else
                {
                    // Instant means instant curves are allowed, the start lies within
                    // NowWiggleRoom of SerialTime.Now and the fade has zero length.
                    bool isInstant = configuration.allowInstantCurves && Mathf.Abs(curve.StartTime - SerialTime.Now) <= configuration.NowWiggleRoom && Mathf.Approximately(curve.EndTime - curve.StartTime, 0);
                    int endR = Mathf.RoundToInt(curve.endColor.r * 255);
                    int endG = Mathf.RoundToInt(curve.endColor.g * 255);
                    int endB = Mathf.RoundToInt(curve.endColor.b * 255);

                    if (isInstant)
                    {
                        nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this,
                                SET_INSTANTCURVE_COLOR, identifier,
                                endR, endG, endB
                            );
                    }
                    else
                    {
                        // The cast drops any fraction of the length.
                        int duration = (int)(curve.EndTime - curve.StartTime);
                        int startR = Mathf.RoundToInt(curve.startColor.r * 255);
                        int startG = Mathf.RoundToInt(curve.startColor.g * 255);
                        int startB = Mathf.RoundToInt(curve.startColor.b * 255);
                        // With offsetCurvesFromLastSync the start is made relative to the last
                        // sync: start 8300 and last sync 8000 give 300.
                        int startTime = Mathf.RoundToInt(curve.StartTime - (configuration.offsetCurvesFromLastSync ? configuration.GetLastSyncTime() : 0) );
                        // After the identifier: start time, length, start RGB, end RGB.
                        nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_COLOR, this,
                            SET_CURVE_COLOR, identifier, startTime, duration,
                            startR, startG, startB,
                            endR, endG, endB
                        );
                    }
                    // An upload is a single command, so the intent is complete after it.
                    txCompleted = true;
                }
                break;
        }
        return nextCommand;
    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }

    public void SetForceSend()
    {
        forceSend = true;
    }
    #endregion

    #region ICommandResponseOwner
    public bool IsTxComplete =>txCompleted;

    public bool IsRxComplete => rxComplete;

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        // Unlike the sync-time intent, this always passes responses to the basic handler, even
        // after reception has completed.
        return BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
    }
    #endregion
}
