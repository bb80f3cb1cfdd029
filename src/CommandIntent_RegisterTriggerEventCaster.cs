/// <summary>
/// "rCET,&lt;identifier&gt;"
/// </summary>
public class CommandIntent_RegisterTriggerEventCaster : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// Only a reference to the configuration is kept, so the identifier is read each time the
    /// arguments are built rather than when the intent is made.
    /// </summary>
    private readonly TriggerEventCasterHardwareConfiguration configuration;

    public CommandIntent_RegisterTriggerEventCaster(TriggerEventCasterHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    protected override string GetCommandCode() => "rCET";

    protected override string GetName() => "Register Trigger Event";

    /// <summary>
    /// The hardware's identifier is the only argument sent after the command code.
    /// </summary>
    protected override object[] GetArguments() => new object[] { configuration.GetIdentifier() };
}
