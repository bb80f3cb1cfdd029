/*
 * Builds the message-only command that removes one effector from its driver, naming it by the
 * identifier its hardware configuration gives.
 */
using BotTangoSerial;

/// <summary>
/// Tells the driver to forget an effector: "xE,&lt;identifier&gt;".
/// </summary>
public class CommandIntent_DeregisterEffector : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// The only source of the identifier sent.
    /// </summary>
    private readonly ISerialHardwareConfiguration hardwareConfiguration;

    public CommandIntent_DeregisterEffector(ISerialHardwareConfiguration hardwareConfiguration)
    {
        this.hardwareConfiguration = hardwareConfiguration;
    }

    protected override string GetCommandCode() => "xE";

    protected override string GetName() => "Deregister Effector";

    /// <summary>
    /// The identifier is read each time the arguments are built, not when the intent is made.
    /// </summary>
    protected override object[] GetArguments() => new object[] { hardwareConfiguration.GetIdentifier() };
}
