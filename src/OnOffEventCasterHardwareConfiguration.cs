/*
 * Describes an on/off event effector to the serial layer. The start state is held as a function,
 * so its value is read each time it is called rather than fixed when the configuration is built.
 */
using System;
using BotTangoSerial;

/// <summary>
/// An on/off event effector, on or off at start.
/// </summary>
public class OnOffEventCasterHardwareConfiguration : EventCasterHardwareConfiguration
{
    public readonly Func<bool> startOn;

    public OnOffEventCasterHardwareConfiguration(string identifierString, Func<bool> getStartOn) : base(identifierString)
    {
        startOn = getStartOn;
    }

    public override string GetDescription()
    {
        return "On Off Event " + GetIdentifier();
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterOnOffEventCaster(this);
    }
}
