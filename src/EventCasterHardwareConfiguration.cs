using BotTangoSerial;

/// <summary>
/// An event effector, known to its driver by the identifier the user gave it.
/// </summary>
public abstract class EventCasterHardwareConfiguration : ISerialHardwareConfiguration
{
    private readonly string identifier;

    protected EventCasterHardwareConfiguration(string identifierString)
    {
        identifier = identifierString;
    }

    public virtual string GetIdentifier()
    {
        return identifier;
    }

    public abstract string GetDescription();

    public abstract ICommandIntent GetRegisterCommandIntent();

    public virtual ICommandIntent GetDeregisterCommandIntent()
    {
        return new CommandIntent_DeregisterEffector(this);
    }
}
