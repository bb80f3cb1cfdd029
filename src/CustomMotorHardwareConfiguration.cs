using BotTangoSerial;

/// <summary>
/// A motor driven by the user's own driver code, between MinSignal and MaxSignal.
/// </summary>
public abstract class CustomMotorHardwareConfiguration : ISerialHardwareConfiguration
{
    public int MinSignal;
    public int MaxSignal;
    public int MaxSpeed;

    public abstract string GetIdentifier();

    public abstract string GetDescription();

    public abstract ICommandIntent GetRegisterCommandIntent();

    public virtual ICommandIntent GetDeregisterCommandIntent()
    {
        return new CommandIntent_DeregisterEffector(this);
    }
}
