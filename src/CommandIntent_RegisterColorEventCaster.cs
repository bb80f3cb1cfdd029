/*
 * Registers a color event caster with the driver, sending its identifier and its start color as
 * three whole-number channels.
 */
using UnityEngine;

/// <summary>
/// "rCEC,&lt;identifier&gt;,&lt;start red&gt;,&lt;start green&gt;,&lt;start blue&gt;" with each channel 0..255.
/// </summary>
public class CommandIntent_RegisterColorEventCaster : AbstractMessageOnlyCommandIntent
{
    private readonly ColorEventCasterHardwareConfiguration configuration;

    public CommandIntent_RegisterColorEventCaster(ColorEventCasterHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// The code for the registration command.
    /// </summary>
    protected override string GetCommandCode() => "rCEC";

    protected override string GetName() => "Register Color Event";

    protected override object[] GetArguments()
    {
        // The start color is read each time the arguments are built.
        Color start = configuration.startColor();
        // Unity color channels run from 0 to 1, so each is scaled by 255 and rounded; for example,
        // a red of 0.2 gives 51 and 1 gives 255.
        return new object[] { configuration.GetIdentifier(), Mathf.RoundToInt(start.r * 255), Mathf.RoundToInt(start.g * 255), Mathf.RoundToInt(start.b * 255) };
    }
}
