/*
 * Produces one command that sends a hardware configuration's identifier, its lower and upper
 * signal bounds and its maximum speed. The bounds are read according to the configuration's
 * concrete type. Relay, networked and serial links get a comma-separated text command. A Dynamixel
 * link gets no command, and the intent counts as already answered. After the first
 * GetNextExecutableCommand call the intent reports transmission complete, so it yields at most one
 * command. Responses are passed to the basic response handler until one completes it.
 */
using BotTangoSerial;

public class CommandIntent_UpdateSignalBounds : ICommandIntent
{
    private const string UPDATE_BOUNDS = "upE";
    private const string NAME = "Update Signal Bounds";

    /// <summary>
    /// Set by the first GetNextExecutableCommand call whatever the link type or configuration, so
    /// later calls are not expected.
    /// </summary>
    private bool txCompleted;
    private bool rxComplete;
    private ISerialHardwareConfiguration hardwareConfiguration;

    public string UniqueCommandID
    {
        get
        {
            return UPDATE_BOUNDS;
        }
    }

    public CommandIntent_UpdateSignalBounds(ISerialHardwareConfiguration configuration)
    {
        hardwareConfiguration = configuration;
    }

    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        IExecutableCommand cmd = null;

        switch (communicationType)
        {
            case SerialCommunicationType.Relay:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Serial:
                var minSignal = 0;
                var maxSignal = 0;
                var maxSpeed = 0;
                var isValidConfig = false;

                // Any configuration type not listed here leaves isValidConfig false, so cmd stays
                // null while transmission is still marked complete.
                switch (hardwareConfiguration)
                {
                    case CustomMotorHardwareConfiguration custom:
                        minSignal = custom.MinSignal;
                        maxSignal = custom.MaxSignal;
                        maxSpeed = custom.MaxSpeed;
                        isValidConfig = true;
                        break;
                    case ServoHardwareConfiguration servo:
                        minSignal = servo.MinPwm;
                        maxSignal = servo.MaxPwm;
                        maxSpeed = servo.MaxSpeed;
                        isValidConfig = true;
                        break;
                    case StepperHardwareConfiguration stepper:
                        // For steppers the counter-direction step limit fills the lower slot and
                        // the clock-direction limit fills the upper slot.
                        minSignal = stepper.MaxCounterSteps;
                        maxSignal = stepper.MaxClockSteps;
                        maxSpeed = stepper.MaxSpeed;
                        isValidConfig = true;
                        break;
                }

                if (isValidConfig)
                {
                    // With a servo configuration of MinPwm 500, MaxPwm 2500, MaxSpeed 100 and
                    // identifier "9", the command text becomes "upE,9,500,2500,100".
                    cmd = new ExecutableCommand_BottangoSerialAPI(NAME, this, new object[]
                        { UPDATE_BOUNDS, hardwareConfiguration.GetIdentifier(), minSignal, maxSignal, maxSpeed});
                }
                break;
            

            case SerialCommunicationType.Dynamixel:
                // No bounds command is built for Dynamixel, and receipt is marked complete at
                // once, so HandleResponse will ignore anything that arrives.
                rxComplete = true;
                break;
        }
        // Set for every branch, including when cmd is null.
        txCompleted = true;
        return cmd;

    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }


    public bool IsTxComplete
    {
        get
        {
            return txCompleted;
        }
    }
    public bool IsRxComplete
    {
        get
        {
            return rxComplete;
        }

    }

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        // After completion, further responses are not consumed by this intent.
        if (rxComplete)
        {
            return false;
        }

        // The handler's out value is written straight into rxComplete, and its return value is
        // passed on unchanged.
        return BottangoSerialCommandIntentBasicResponseHandler.ResponseIsReady(response, out rxComplete);
    }

}
