/// <summary>
/// "rCEO,&lt;identifier&gt;,&lt;start on 1 or 0&gt;"
/// </summary>
public class CommandIntent_RegisterOnOffEventCaster : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// Supplies the identifier and the start state.
    /// </summary>
    private readonly OnOffEventCasterHardwareConfiguration configuration;

    public CommandIntent_RegisterOnOffEventCaster(OnOffEventCasterHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    protected override string GetCommandCode() => "rCEO";

    protected override string GetName() => "Register On Off Event";

    /// <summary>
    /// startOn() is called each time the arguments are built, and its result goes, as returned, in
    /// the second field after the identifier.
    /// </summary>
    protected override object[] GetArguments() => new object[] { configuration.GetIdentifier(), configuration.startOn() };
}
