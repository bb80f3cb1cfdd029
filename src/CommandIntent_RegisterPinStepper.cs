/// <summary>
/// "rSTPin,&lt;pin 0..3&gt;,&lt;max counter steps&gt;,&lt;max clock steps&gt;,&lt;max speed&gt;,&lt;start offset&gt;"
/// </summary>
public class CommandIntent_RegisterPinStepper : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// Supplies the four pins, the step limits, the speed and the start offset.
    /// </summary>
    private readonly PinStepperHardwareConfiguration configuration;

    public CommandIntent_RegisterPinStepper(PinStepperHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    protected override string GetCommandCode() => "rSTPin";

    protected override string GetName() => "Register Pin Stepper";

    /// <summary>
    /// The four pins go as separate fields from Pin0 to Pin3, followed by the counter and clock
    /// step limits, the speed and StartStepOffset(), which is read when the arguments are built.
    /// </summary>
    protected override object[] GetArguments() => new object[] { configuration.Pin0, configuration.Pin1, configuration.Pin2, configuration.Pin3, configuration.MaxCounterSteps, configuration.MaxClockSteps, configuration.MaxSpeed, configuration.StartStepOffset() };
}
