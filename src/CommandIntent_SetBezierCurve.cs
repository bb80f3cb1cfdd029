/*
 * Turns one Bezier curve for a single effector into outgoing commands, chosen by the link type and
 * the configured curve strategy. On serial, socket and relay links it either streams sampled
 * values at a capped rate or uploads the whole curve in one command. Values go out as
 * multiplier-scaled integers, raw 0..1 floats or hardware signals interpolated between the
 * effector's limits. On Dynamixel links it streams goal positions mapped into the servo's goal
 * range. Fields kept between calls decide whether a call builds a command or returns null: the
 * last send time, the last value sent, the force flag and the optional sync wrapper.
 */
using BotTangoSerial;
using UnityEngine;

public class CommandIntent_SetBezierCurve : ICurveCommandIntent
{
    /// <summary>
    /// The isInstant field is only set on an upload call, so this reports the instant code only
    /// after an upload has chosen the instant form. Before that, and while streaming, it reports
    /// the curve code even though streamed commands use the instant code.
    /// </summary>
    public string UniqueCommandID => isInstant ? SET_INSTANTCURVE : SET_CURVE;

    private const string SET_CURVE = "sC";
    private static string SET_INSTANTCURVE = "sCI";
    public const string NAME_BEZ = "Set Effector Curve";
    public const string NAME_INSTANT = "Set Instant Effector Curve";
    public const string NAME_DYNAMIXEL = "Set DYNAMIXEL Goal Position";
    public const string NAME_DYNAMIXEL_PROFILE_VELOCTIY = "Set DYNAMIXEL Profile Velocity";

    /// <summary>
    /// Supplies the identifier sent with every command and, depending on its concrete type, the
    /// signal limits; on Dynamixel links it is cast to DynamixelHardwareConfiguration.
    /// </summary>
    private ISerialHardwareConfiguration hardwareConfiguration;
    private BezierCurve curve;
    /// <summary>
    /// Set once the final streamed value is reached or an upload has been built; nothing in this
    /// class clears it.
    /// </summary>
    bool txCompleted = false;
    /// <summary>
    /// Dynamixel calls set this at once; on other links only HandleResponse sets it.
    /// </summary>
    bool rxComplete = false;
    /// <summary>
    /// Set by SetForceSend; it lets the next streamed value skip both the rate gap and the change
    /// check, and is cleared once a command is built.
    /// </summary>
    bool forceSend = false;
    /// <summary>
    /// Time of the last streamed command, used for the rate gap; it only moves when a command is
    /// actually built.
    /// </summary>
    private long lastSignalExpressedTime = 0;
    /// <summary>
    /// Starts at -1, outside the 0..1 range that clamped samples take, so the first in-range sample
    /// always counts as a change.
    /// </summary>
    float lastSentEvaluated = -1f;
    int? lastSentSignal = -1;
    /// <summary>
    /// Becomes true after an upload has been recorded in the sync wrapper; from then on every
    /// serial, socket or relay call returns null.
    /// </summary>
    bool syncConsumed = false;
    bool isInstant = false;
    /// <summary>
    /// Assigned at most once through SetSyncTimeWrappers. When present, uploads and Dynamixel sends
    /// record their time in it, and Dynamixel pacing asks it whether to send.
    /// </summary>
    SerialController.SyncTimeWrapper syncTimeWrapper = null;


    public CommandIntent_SetBezierCurve(BezierCurve curve, ISerialHardwareConfiguration hardwareConfiguration)
    {
        this.curve = curve;
        this.hardwareConfiguration = hardwareConfiguration;
    }

    #region ICommandIntent
    /// <summary>
    /// Returns at most one command per call, or null when timing, change detection or state gives
    /// nothing to send. Any strategy or link type not handled here also ends in null.
    /// </summary>
    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:
                CommandConfiguration_BottangoSerialAPI configuration = commandConfiguration as CommandConfiguration_BottangoSerialAPI;
                if (syncConsumed)
                {
                    return null;
                }

                // The -1 defaults stay when precision isn't Signal or the hardware type isn't
                // listed below, and signalLimits stays false; the precision choice later then
                // falls back to the scaled value.
                int minSignal = -1;
                int maxSignal = -1;
                bool signalLimits = false;
                if (configuration.curveSignalPrecision == DriverSignalPrecision.Signal)
                {
                    switch (hardwareConfiguration)
                    {
                        case PinServoHardwareConfiguration pinServoHardwareConfiguration:
                            minSignal = pinServoHardwareConfiguration.MinPwm;
                            maxSignal = pinServoHardwareConfiguration.MaxPwm;
                            signalLimits = true;
                            break;
                        case I2CServoHardwareConfiguration i2cServoHardwareConfiguration:
                            minSignal = i2cServoHardwareConfiguration.MinPwm;
                            maxSignal = i2cServoHardwareConfiguration.MaxPwm;
                            signalLimits = true;
                            break;
                        case StepDirStepperHardwareConfiguration stepDirStepperHardwareConfiguration:
                            // For steppers the counter-clockwise maximum is the low end and the
                            // clockwise maximum the high end, so a curve value of 0 maps to
                            // MaxCounterSteps and 1 to MaxClockSteps.
                            minSignal = stepDirStepperHardwareConfiguration.MaxCounterSteps;
                            maxSignal = stepDirStepperHardwareConfiguration.MaxClockSteps;
                            signalLimits = true;
                            break;
                        case PinStepperHardwareConfiguration pinStepperHardwareConfiguration:
                            minSignal = pinStepperHardwareConfiguration.MaxCounterSteps;
                            maxSignal = pinStepperHardwareConfiguration.MaxClockSteps;
                            signalLimits = true;
                            break;
                        case CustomMotorHardwareConfiguration customMotorHardwareConfiguration:
                            minSignal = customMotorHardwareConfiguration.MinSignal;
                            maxSignal = customMotorHardwareConfiguration.MaxSignal;
                            signalLimits = true;
                            break;
                    }
                }

                if (configuration.DriverCurveStrategy == DriverCurveStrategy.JITInstant)
                {
                    // A missing or non-positive target rate falls back to 1 Hz.
                    int targetHz = 1;
                    if (commandConfiguration.InstantOnlyTargetHz > 0)
                    {
                        targetHz = commandConfiguration.InstantOnlyTargetHz;
                    }
                    // The gap uses integer division: 30 Hz gives 1000 / 30 = 33 ms, 1 Hz gives
                    // 1000 ms, and above 1000 Hz the gap is 0, so every call passes.
                    if (forceSend || timeInMS - lastSignalExpressedTime >= 1000 / targetHz)
                    {
                        float evalutated;
                        int scaled;
                        int signal;
                        // The window is inclusive at both ends, so a call at exactly EndTime still
                        // samples the curve and does not finish the transfer.
                        if (timeInMS <= curve.EndTime && timeInMS >= curve.StartTime)
                        {
                            evalutated = curve.Evaluate(timeInMS, 1);
                            // Clamping keeps samples within 0..1 even if the curve overshoots, so
                            // the Lerp below stays inside the signal limits.
                            evalutated = Mathf.Clamp01(evalutated);
                            // Example: with a multiplier of 1000, a sample of 0.456 gives 456.
                            scaled = Mathf.RoundToInt(evalutated * configuration.CurveMovementMultiplier);
                            // Example: MinPwm 1000 and MaxPwm 2000 with a sample of 0.25 give
                            // 1250.
                            signal = Mathf.RoundToInt(Mathf.Lerp(minSignal, maxSignal, evalutated));
                        }
                        else
                        {
                            // Before the curve has started nothing is sent, so the motor keeps its
                            // place. Only a time past the end sends the end value and finishes it.
                            if (timeInMS < curve.StartTime)
                            {
                                return null;
                            }
                            if (timeInMS > curve.EndTime)
                            {
                                // The transfer is marked finished, but the end value below is
                                // still sent if it differs from the last one or a send is forced.
                                txCompleted = true;
                            }
                            // The end Y is used as is here, without the clamp applied to in-range
                            // samples.
                            scaled = Mathf.RoundToInt(curve.End.Y * configuration.CurveMovementMultiplier);
                            evalutated = curve.End.Y;
                            signal = Mathf.RoundToInt(Mathf.Lerp(minSignal, maxSignal, evalutated));
                        }

                        // An unchanged value builds nothing and leaves lastSignalExpressedTime
                        // alone, so the rate gap stays open and the next call samples again
                        // straight away.
                        if (!Mathf.Approximately(evalutated, lastSentEvaluated) || forceSend)
                        {
                            lastSentEvaluated = evalutated;

                            IExecutableCommand nextCommand = null;

                            // Percent precision, or Signal precision without known limits, sends
                            // the scaled integer. Float_32 sends the 0..1 value itself, and the
                            // remaining case (Signal with limits) sends the hardware signal.
                            if (configuration.curveSignalPrecision == DriverSignalPrecision.Percent || (configuration.curveSignalPrecision == DriverSignalPrecision.Signal && !signalLimits))
                            {
                                // The timestamped form puts the sample time ahead of the
                                // identifier.
                                if(configuration.IncludeJITTimeStamps)
                                {
                                    nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                        SET_INSTANTCURVE, timeInMS, hardwareConfiguration.GetIdentifier(), scaled
                                    );
                                }
                                else
                                {
                                    nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                        SET_INSTANTCURVE, hardwareConfiguration.GetIdentifier(), scaled
                                    );
                                }
                            }
                            else if (configuration.curveSignalPrecision == DriverSignalPrecision.Float_32)
                            {
                                if (configuration.IncludeJITTimeStamps)
                                {
                                    nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                        SET_INSTANTCURVE, timeInMS, hardwareConfiguration.GetIdentifier(), evalutated
                                    );
                                }
                                else
                                {
                                    nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                        SET_INSTANTCURVE, hardwareConfiguration.GetIdentifier(), evalutated
                                    );
                                }
                            }
                            else
                            {
                                if (configuration.IncludeJITTimeStamps)
                                {
                                    nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                        SET_INSTANTCURVE, timeInMS, hardwareConfiguration.GetIdentifier(), signal
                                    );
                                }
                                else
                                {
                                    nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                        SET_INSTANTCURVE, hardwareConfiguration.GetIdentifier(), signal
                                    );
                                }
                            }

                            // The send time and force flag are only updated when a command is
                            // built.
                            lastSignalExpressedTime = timeInMS;
                            forceSend = false;
                            return nextCommand;
                        }
                    }
                }
                else if (configuration.DriverCurveStrategy == DriverCurveStrategy.Upload)
                {
                    // End values are worked out first because both the instant and the full upload
                    // forms send them.
                    int endScaled = Mathf.RoundToInt(curve.End.Y * configuration.CurveMovementMultiplier);
                    float endEvaluated = curve.End.Y;
                    int endSignal = Mathf.RoundToInt(Mathf.Lerp(minSignal, maxSignal, endEvaluated));
                    // Instant means instant curves are allowed, the start lies within
                    // NowWiggleRoom of SerialTime.Now and the curve has zero length. Example:
                    // NowWiggleRoom 10, start 1005 and now 1000, with start and end X equal, gives
                    // instant.
                    isInstant = configuration.allowInstantCurves && Mathf.Abs(curve.Start.X - SerialTime.Now) <= configuration.NowWiggleRoom && Mathf.Approximately(curve.End.X - curve.Start.X, 0);

                    IExecutableCommand nextCommand = null;
                    if (isInstant)
                    {
                        if (configuration.curveSignalPrecision == DriverSignalPrecision.Percent || (configuration.curveSignalPrecision == DriverSignalPrecision.Signal && !signalLimits))
                        {
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                SET_INSTANTCURVE, hardwareConfiguration.GetIdentifier(), endScaled
                            );
                        }
                        else if (configuration.curveSignalPrecision == DriverSignalPrecision.Float_32)
                        {
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                SET_INSTANTCURVE, hardwareConfiguration.GetIdentifier(), endEvaluated
                            );
                        }
                        else
                        {
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_INSTANT, this, configuration.curveSignalPrecision,
                                SET_INSTANTCURVE, hardwareConfiguration.GetIdentifier(), endSignal
                            );
                        }
                    }
                    else
                    {
                        // With offsetCurvesFromLastSync, the start is sent relative to the last
                        // sync: start 12500 and last sync 12000 give 500.
                        int startXChange = Mathf.RoundToInt(curve.Start.X - (configuration.offsetCurvesFromLastSync ?configuration.GetLastSyncTime() : 0) );
                        int startScaled = Mathf.RoundToInt(curve.Start.Y * configuration.CurveMovementMultiplier);
                        float startEvaluated = curve.Start.Y;
                        int startSignal = Mathf.RoundToInt(Mathf.Lerp(minSignal, maxSignal, startEvaluated));

                        // Control point X values are only rounded and never have the sync offset
                        // removed.
                        int startControlXChange = Mathf.RoundToInt(curve.StartControl.X);
                        int startControlScaled = Mathf.RoundToInt(curve.StartControl.Y * configuration.CurveMovementMultiplier);
                        float startControlEvaluated = curve.StartControl.Y;
                        int startControlSignal = Mathf.RoundToInt(Mathf.Lerp(minSignal, maxSignal, startControlEvaluated));

                        // Despite its name this is the curve's length: Start.X 1000 and End.X 1800
                        // give 800.
                        int endControlXChange = Mathf.RoundToInt(curve.End.X - curve.Start.X);
                        // This holds the end control point's X, not a Y value, and goes in the
                        // same slot for every precision.
                        int endControlScaled = Mathf.RoundToInt(curve.EndControl.X);
                        int endControlYScaled = Mathf.RoundToInt(curve.EndControl.Y * configuration.CurveMovementMultiplier);
                        float endControlEvaluated = curve.EndControl.Y;
                        int endControlSignal = Mathf.RoundToInt(Mathf.Lerp(minSignal, maxSignal, endControlEvaluated));

                        if (configuration.curveSignalPrecision == DriverSignalPrecision.Percent || (configuration.curveSignalPrecision == DriverSignalPrecision.Signal && !signalLimits))
                        {
                            // After the identifier the values go in this order: start time,
                            // length, start Y, start control X, start control Y, end Y, end
                            // control X, end control Y. Only the Y slots change between the three
                            // precisions.
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_BEZ, this, configuration.curveSignalPrecision,
                                SET_CURVE, hardwareConfiguration.GetIdentifier(),
                                startXChange, endControlXChange,
                                startScaled, startControlXChange,
                                startControlScaled, endScaled,
                                endControlScaled, endControlYScaled
                            );
                        }
                        else if (configuration.curveSignalPrecision == DriverSignalPrecision.Float_32)
                        {
                            // Float_32 sends the Y values unscaled, while the X values stay
                            // rounded integers.
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_BEZ, this, configuration.curveSignalPrecision,
                                SET_CURVE, hardwareConfiguration.GetIdentifier(),
                                startXChange, endControlXChange,
                                startEvaluated, startControlXChange,
                                startControlEvaluated, endEvaluated,
                                endControlScaled, endControlEvaluated
                            );
                        }
                        else
                        {
                            nextCommand = new ExecutableCommand_BottangoSerialAPI(NAME_BEZ, this, configuration.curveSignalPrecision,
                                SET_CURVE, hardwareConfiguration.GetIdentifier(),
                                startXChange, endControlXChange,
                                startSignal, startControlXChange,
                                startControlSignal, endSignal,
                                endControlScaled, endControlSignal
                            );
                        }
                    }
                    // An upload is complete after one command, whether instant or full.
                    txCompleted = true;

                    if (syncTimeWrapper != null)
                    {
                        // Recording the time and setting syncConsumed makes this upload answer
                        // only once while synchronised.
                        syncTimeWrapper.MarkCurveTime(timeInMS);
                        syncConsumed = true;
                    }

                    return nextCommand;
                }
                // Strategies other than JITInstant and Upload fall through to the final null.
                break;
            case SerialCommunicationType.Dynamixel:
                // Dynamixel writes expect no reply here, so reception counts as complete at once.
                rxComplete = true;
                CommandConfiguration_Dynamixel dynamixelConfiguration = commandConfiguration as CommandConfiguration_Dynamixel;
                DynamixelHardwareConfiguration dynamixelHardwareConfiguration = hardwareConfiguration as DynamixelHardwareConfiguration;
                int minValue = dynamixelHardwareConfiguration.MinGoal;
                int maxValue = dynamixelHardwareConfiguration.MaxGoal;

                // Same 1 Hz fallback and integer-division gap as in the streaming path above.
                int targetHzDynamixel = 1;
                if (dynamixelConfiguration.InstantOnlyTargetHz > 0)
                {
                    targetHzDynamixel = dynamixelConfiguration.InstantOnlyTargetHz;
                }
                bool sendSignal = false;
                // Pacing is checked in order: a forced send always goes out. With a sync wrapper,
                // it decides, but only once time has moved past the last send. Otherwise the plain
                // rate gap applies.
                if(forceSend)
                {
                    sendSignal = true;
                }
                else if(syncTimeWrapper != null)
                {
                    if (timeInMS > lastSignalExpressedTime)
                    {
                        sendSignal = syncTimeWrapper.ReadyForNext(targetHzDynamixel, timeInMS);
                    }
                }
                else if (timeInMS - lastSignalExpressedTime >= 1000 / targetHzDynamixel)
                {
                    sendSignal = true;
                }
                if (sendSignal)
                {
                    int signalValue;
                    // This local hides the field. It ignores allowInstantCurves and uses a fixed
                    // tolerance of 10 around SerialTime.Now, so it never changes UniqueCommandID.
                    bool isInstant = Mathf.Abs(curve.Start.X - SerialTime.Now) <= 10 && Mathf.Approximately(curve.End.X - curve.Start.X, 0);
                    if (!isInstant && timeInMS <= curve.EndTime && timeInMS >= curve.StartTime)
                    {
                        float evaluated = curve.Evaluate(timeInMS, 1);
                        // Mathf.Lerp clamps its fraction, so the goal stays between MinGoal and
                        // MaxGoal. Example: MinGoal 0, MaxGoal 4095 and a sample of 0.5 give
                        // 2047.5, which rounds to 2048.
                        signalValue = Mathf.RoundToInt(Mathf.Lerp(minValue, maxValue, evaluated));
                    }
                    else
                    {
                        // A curve yet to start sends nothing, so the servo keeps its place.
                        if (timeInMS < curve.StartTime && !isInstant)
                        {
                            return null;
                        }
                        if (timeInMS > curve.EndTime || isInstant)
                        {
                            // An instant curve finishes on its first send, as does any time past
                            // the end.
                            txCompleted = true;
                        }
                        float endEvaluated = curve.End.Y;
                        signalValue = Mathf.RoundToInt(Mathf.Lerp(minValue, maxValue, endEvaluated));
                    }

                    // Duplicates are found on the integer goal, so small curve changes that round
                    // to the same position send nothing and leave the send time unchanged.
                    if (!lastSentSignal.HasValue || lastSentSignal != signalValue)
                    {
                        lastSentSignal = signalValue;

                        // Writes the goal-position register from the servo's control table, using
                        // that table's data length.
                        ExecutableCommand_Dynamixel nextCommand = new ExecutableCommand_Dynamixel(
                        NAME_DYNAMIXEL,
                            this,
                            (hardwareConfiguration as DynamixelHardwareConfiguration).Id,
                            (hardwareConfiguration as DynamixelHardwareConfiguration).Protocol,
                            (hardwareConfiguration as DynamixelHardwareConfiguration).ControlTable.goalPosition,
                            (hardwareConfiguration as DynamixelHardwareConfiguration).ControlTable.goalPositionDataLength,
                            (uint)signalValue
                        );

                        lastSignalExpressedTime = timeInMS;

                        if (syncTimeWrapper != null)
                        {
                            // Sync-paced sends record their time so the wrapper can pace the next
                            // one.
                            syncTimeWrapper.MarkCurveTime(timeInMS);
                        }

                        forceSend = false;
                        return nextCommand;
                    }
                }
                
                
                break;
        }
        return null;
    }

    /// <summary>
    /// The first wrapper set is kept, and later calls are ignored.
    /// </summary>
    internal void SetSyncTimeWrappers(SerialController.SyncTimeWrapper syncTimeWrapper)
    {
        if(this.syncTimeWrapper == null)
        {
            this.syncTimeWrapper = syncTimeWrapper;
        }
    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }

    /// <summary>
    /// Only affects the next command built; the flag is cleared when one is built.
    /// </summary>
    public void SetForceSend()
    {
        forceSend = true;
    }
    #endregion

    #region ICommandResponseOwner
    public bool IsTxComplete => txCompleted;

    public bool IsRxComplete => rxComplete;

    /// <summary>
    /// Once reception is complete, further responses are not claimed; until then the basic handler
    /// decides and may set rxComplete.
    /// </summary>
    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        if(rxComplete)
        {
            return false;
        }
        return BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
    }

    public string GetEffectorIdentifier()
    {
        return hardwareConfiguration.GetIdentifier();
    }
    #endregion
}
