/// <summary>
/// "rSVI2C,&lt;identifier&gt;,&lt;address&gt;,&lt;pin&gt;,&lt;min pwm&gt;,&lt;max pwm&gt;,&lt;max speed&gt;,&lt;start pwm&gt;"
/// </summary>
public class CommandIntent_RegisterI2CServo : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// Supplies every argument, including the start value, which is read when the arguments are
    /// built.
    /// </summary>
    private readonly I2CServoHardwareConfiguration configuration;

    public CommandIntent_RegisterI2CServo(I2CServoHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    protected override string GetCommandCode() => "rSVI2C";

    protected override string GetName() => "Register I2C Servo";

    /// <summary>
    /// The arguments go in the order the summary gives: the identifier and I2C address come before
    /// the pin, then the pulse limits, the speed limit and StartPwm().
    /// </summary>
    protected override object[] GetArguments() => new object[] { configuration.GetIdentifier(), configuration.I2CAddress, configuration.Pin, configuration.MinPwm, configuration.MaxPwm, configuration.MaxSpeed, configuration.StartPwm() };
}
