/*
 * Settings a serial controller and its hardware are set up with. SerialControllerConfiguration
 * resolves its name and relay settings through delegates each time they are asked for, so it
 * follows whatever supplied those delegates. Each hardware configuration class gives an
 * identifier, a readable description and the command intent that registers it. The Dynamixel class
 * also gives a deregister intent and builds its serial effector.
 */
using System;
using BotTangoSerial;

/// <summary>
/// Plain data that the populate delegate of SerialControllerConfiguration fills in.
/// </summary>
public class RelayControllerConfiguration
{
    public string relayIdentifier;
    public RelayCommunicationType communicationType;
    public byte[] macAddress;
}

public class SerialControllerConfiguration
{
    /// <summary>
    /// Invoked on every read of Name, so a rename at the source shows up without building a new
    /// configuration.
    /// </summary>
    private readonly Func<string> _name;
    public string Name => _name.Invoke();

    public int TimeSyncInterval => 30000;

    /// <summary>
    /// Supplied by the creator and public, so callers ask it directly whether a hardware
    /// configuration could register.
    /// </summary>
    public readonly Func<BotTangoSerial.ISerialHardwareConfiguration, bool> CouldRegisterHardware;
    
    private readonly Action<RelayControllerConfiguration> populateRelayConfig;
    /// <summary>
    /// One instance reused by every call, so all callers of
    /// GetPopulatedRelayControllerConfiguration hold the same object and see later refills.
    /// </summary>
    private RelayControllerConfiguration cachedConfig = new RelayControllerConfiguration();

    public SerialControllerConfiguration(Func<string> name,
                                         Func<BotTangoSerial.ISerialHardwareConfiguration, bool> couldRegisterHardware,
                                         Action<RelayControllerConfiguration> populateRelayConfig)
    {
        _name = name;
        this.CouldRegisterHardware = couldRegisterHardware;
        this.populateRelayConfig = populateRelayConfig;
    }

    public RelayControllerConfiguration GetPopulatedRelayControllerConfiguration()
    {
        // Refilled in place on each call. Fields the delegate leaves alone keep their earlier
        // values; for example, the metadata delegate sets only communicationType when there is no
        // parent.
        populateRelayConfig(cachedConfig);
        return cachedConfig;
    }
}

/// <summary>
/// The goal range and speed are mutable fields, while the id, part, control table and protocol are
/// fixed at construction.
/// </summary>
public class DynamixelHardwareConfiguration : BotTangoSerial.ISerialHardwareConfiguration
{
    public int MinGoal;
    public int MaxGoal;
    public int MaxSpeed;

    public readonly EffectorPart EffectorPart;
    public readonly byte Id;
    public readonly DynamixelControlTable ControlTable;
    public readonly int Protocol;

    public DynamixelHardwareConfiguration(byte id, int minGoal, int maxGoal, int maxSpeed, int protocol, DynamixelControlTable controlTable, EffectorPart effectorPart)
    {
        Id = id;
        MinGoal = minGoal;
        MaxGoal = maxGoal;
        EffectorPart = effectorPart;
        MaxSpeed = maxSpeed;
        ControlTable = controlTable;
        Protocol = protocol;
    }

    public string GetIdentifier()
    {
        // Formats with the invariant culture, so id 7 always gives "7" whatever the machine's
        // locale.
        return Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string GetDescription()
    {
        return "Dynamixel " + Id.ToString();
    }

    public ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterDynamixel(this);
    }

    /// <summary>
    /// Virtual, unlike the register intent here, so a subclass can swap in its own deregister
    /// command.
    /// </summary>
    public virtual ICommandIntent GetDeregisterCommandIntent()
    {
        return new CommandIntent_DeregisterEffector(this);
    }

    public ISerialEffector CreateEffector(SerialController controller)
    {
        // A new SerialDynamixel is built on each call, tied to the given controller.
        return new SerialDynamixel(this, controller);
    }
}

public class ColorEventCasterHardwareConfiguration : EventCasterHardwareConfiguration
{
    /// <summary>
    /// Held as a delegate, so the start color is read when it is asked for, not fixed at
    /// construction.
    /// </summary>
    public readonly Func<UnityEngine.Color> startColor;

    public ColorEventCasterHardwareConfiguration(string identifierString, Func<UnityEngine.Color> getStartColor) : base(identifierString)
    {
        startColor = getStartColor;
    }

    public override string GetDescription()
    {
        return "Color Event " + GetIdentifier();
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterColorEventCaster(this);
    }
}

public class I2CServoHardwareConfiguration : ServoHardwareConfiguration
{
    public readonly int I2CAddress;
    public readonly int Pin;

    /// <summary>
    /// The PWM range, speed and start-value delegate go to the servo base class; only the address
    /// and pin are kept here.
    /// </summary>
    public I2CServoHardwareConfiguration(int address, int pin, int minPwm, int maxPwm, int maxSpeed, Func<int> startPwm) : base(minPwm, maxPwm, maxSpeed, startPwm)
    {
        I2CAddress = address;
        Pin = pin;
    }

    public override string GetIdentifier()
    {
        // Address and pin are joined with no separator: address 64 and pin 3 give "643".
        return I2CAddress.ToString(System.Globalization.CultureInfo.InvariantCulture) + Pin.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public override string GetDescription()
    {
        // Unlike the identifier, the description puts a space between address and pin.
        return "I2C Servo: " + I2CAddress.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Pin.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterI2CServo(this);
    }
}

public class PinServoHardwareConfiguration : ServoHardwareConfiguration
{
    public readonly int Pin;

    public PinServoHardwareConfiguration(int pin, int minPwm, int maxPwm, int maxSpeed, Func<int> startPwm) : base(minPwm, maxPwm, maxSpeed, startPwm)
    {
        Pin = pin;
    }

    public override string GetIdentifier()
    {
        // The identifier is the pin alone, formatted with the invariant culture.
        return Pin.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public override string GetDescription()
    {
        return "Pin Servo " + Pin.ToString();
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterPinServo(this);
    }
}

public class PinStepperHardwareConfiguration : StepperHardwareConfiguration
{
    public readonly int Pin0;
    public readonly int Pin1;
    public readonly int Pin2;
    public readonly int Pin3;

    /// <summary>
    /// The step limits, speed and start-offset delegate go to the stepper base class; only the four
    /// pins are kept here.
    /// </summary>
    public PinStepperHardwareConfiguration(int pin0, int pin1, int pin2, int pin3, 
        int maxCounterSteps, int maxClockSteps, int maxSpeed, 
        Func<int> StartStepOffset) : base(maxCounterSteps, 
                                          maxClockSteps, 
                                          maxSpeed, 
                                          StartStepOffset)
    {
        Pin0 = pin0;
        Pin1 = pin1;
        Pin2 = pin2;
        Pin3 = pin3;
    }

    public override string GetDescription()
    {
        return "Pin stepper " + Pin0.ToString() + " " + Pin1.ToString() + " " + Pin2.ToString() + " " + Pin3.ToString();
    }

    public override string GetIdentifier()
    {
        // Only Pin0 forms the identifier, so the other three pins appear only in the description.
        return Pin0.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterPinStepper(this);
    }
}

public class StepDirStepperHardwareConfiguration : StepperHardwareConfiguration
{
    public readonly int StepPin;
    public readonly int DirPin;
    public readonly bool ClockwiseIsLow;

    public StepDirStepperHardwareConfiguration(int stepPin, int dirPin, 
        bool clockwiseIsLow, 
        int maxCounterSteps, int maxClockSteps, 
        int maxSpeed, 
        Func<int> StartStepOffset) : base(maxCounterSteps, maxClockSteps, 
                                          maxSpeed, StartStepOffset)
    {
        StepPin = stepPin;
        DirPin = dirPin;
        ClockwiseIsLow = clockwiseIsLow;
    }

    public override string GetDescription()
    {
        return "Step Dir Stepper. step " + StepPin.ToString() + " dir " + DirPin.ToString();
    }

    public override string GetIdentifier()
    {
        // The step pin alone forms the identifier; the direction pin appears only in the
        // description.
        return StepPin.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterStepDirStepper(this);
    }
}
