/*
 * Base for stepper effector settings sent to a board: holds the counter-clockwise and clockwise
 * step limits, a speed limit and a start offset source, and leaves identification and registration
 * to subclasses while giving a default deregister command.
 */
using System;
using BotTangoSerial;

/// <summary>
/// A stepper moving between MaxCounterSteps and MaxClockSteps from its start offset.
/// </summary>
public abstract class StepperHardwareConfiguration : ISerialHardwareConfiguration
{
    public readonly int MaxCounterSteps;
    public readonly int MaxClockSteps;
    public readonly int MaxSpeed;
    /// <summary>
    /// A function, so the start offset is read each time it is called rather than fixed when the
    /// configuration is built.
    /// </summary>
    public readonly Func<int> StartStepOffset;

    protected StepperHardwareConfiguration(int maxCounterSteps, int maxClockSteps, int maxSpeed, Func<int> startStepOffset)
    {
        MaxCounterSteps = maxCounterSteps;
        MaxClockSteps = maxClockSteps;
        MaxSpeed = maxSpeed;
        StartStepOffset = startStepOffset;
    }

    public abstract string GetIdentifier();

    public abstract string GetDescription();

    public abstract ICommandIntent GetRegisterCommandIntent();

    public virtual ICommandIntent GetDeregisterCommandIntent()
    {
        return new CommandIntent_DeregisterEffector(this);
    }
}
