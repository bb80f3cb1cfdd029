using BotTangoSerial;

/// <summary>
/// How curves are written for a Dynamixel bus: goal positions at a set rate.
/// </summary>
public class CommandConfiguration_Dynamixel : ICommandConfiguration
{
    public int InstantOnlyTargetHz { get; set; }

    /// <summary>
    /// Bus packets are never split, so there is no length limit.
    /// </summary>
    public int MaxCommandLength => int.MaxValue;
}
