/// <summary>
/// "rSTDir,&lt;step pin&gt;,&lt;dir pin&gt;,&lt;clockwise is low&gt;,&lt;max counter steps&gt;,&lt;max clock steps&gt;,&lt;max speed&gt;,&lt;start offset&gt;"
/// </summary>
public class CommandIntent_RegisterStepDirStepper : AbstractMessageOnlyCommandIntent
{
    /// <summary>
    /// Supplies the two pins, the direction setting, the step limits, the speed and the start
    /// offset.
    /// </summary>
    private readonly StepDirStepperHardwareConfiguration configuration;

    public CommandIntent_RegisterStepDirStepper(StepDirStepperHardwareConfiguration configuration)
    {
        this.configuration = configuration;
    }

    protected override string GetCommandCode() => "rSTDir";

    protected override string GetName() => "Register Step Dir Stepper";

    /// <summary>
    /// The step pin comes first, then the direction pin and ClockwiseIsLow, then the counter and
    /// clock step limits and the speed; StartStepOffset() is called last, each time the arguments
    /// are built.
    /// </summary>
    protected override object[] GetArguments() => new object[] { configuration.StepPin, configuration.DirPin, configuration.ClockwiseIsLow, configuration.MaxCounterSteps, configuration.MaxClockSteps, configuration.MaxSpeed, configuration.StartStepOffset() };
}
