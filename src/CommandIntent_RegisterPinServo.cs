/// <summary>
/// "rSVPin,&lt;pin&gt;,&lt;min pwm&gt;,&lt;max pwm&gt;,&lt;max speed&gt;,&lt;start pwm&gt;"
/// </summary>
public class CommandIntent_RegisterPinServo : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// Supplies the pin, the limits and the start value.
    /// </summary>
    private readonly PinServoHardwareConfiguration configuration;

    public CommandIntent_RegisterPinServo(PinServoHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    protected override string GetCommandCode() => "rSVPin";

    protected override string GetName() => "Register Pin Servo";

    /// <summary>
    /// Unlike the I2C servo, this command sends no identifier: the pin is the first field, followed
    /// by the pulse limits, the speed and StartPwm().
    /// </summary>
    protected override object[] GetArguments() => new object[] { configuration.Pin, configuration.MinPwm, configuration.MaxPwm, configuration.MaxSpeed, configuration.StartPwm() };
}
