/*
 * Base for servo effector settings sent to a board: holds a pulse-width range, a speed limit and a
 * start pulse source, and leaves identification and registration to subclasses while giving a
 * default deregister command.
 */
using System;
using BotTangoSerial;

/// <summary>
/// A servo driven by pulse width between MinPwm and MaxPwm, starting at StartPwm.
/// </summary>
public abstract class ServoHardwareConfiguration : ISerialHardwareConfiguration
{
    public readonly int MinPwm;
    public readonly int MaxPwm;
    public readonly int MaxSpeed;
    /// <summary>
    /// A function, so the start pulse is read each time it is called rather than fixed when the
    /// configuration is built.
    /// </summary>
    public readonly Func<int> StartPwm;

    protected ServoHardwareConfiguration(int minPwm, int maxPwm, int maxSpeed, Func<int> startPwm)
    {
        MinPwm = minPwm;
        MaxPwm = maxPwm;
        MaxSpeed = maxSpeed;
        StartPwm = startPwm;
    }

    public abstract string GetIdentifier();

    public abstract string GetDescription();

    public abstract ICommandIntent GetRegisterCommandIntent();

    public virtual ICommandIntent GetDeregisterCommandIntent()
    {
        return new CommandIntent_DeregisterEffector(this);
    }
}
