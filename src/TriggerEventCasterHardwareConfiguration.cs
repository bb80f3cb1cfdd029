using BotTangoSerial;

/// <summary>
/// A trigger event effector, fired at points in time: how a board that plays media is told to
/// start it.
/// </summary>
public class TriggerEventCasterHardwareConfiguration : EventCasterHardwareConfiguration
{
    public TriggerEventCasterHardwareConfiguration(string identifierString) : base(identifierString)
    {
    }

    public override string GetDescription()
    {
        return "Trigger Event " + GetIdentifier();
    }

    public override ICommandIntent GetRegisterCommandIntent()
    {
        return new CommandIntent_RegisterTriggerEventCaster(this);
    }
}
