/*
 * Builds one Dynamixel register write that turns a servo's torque on or off. The first call marks
 * it finished on any link; link types other than Dynamixel get null. No reply is expected, so
 * reception always counts as complete and responses are never claimed.
 */
using BotTangoSerial;
using UnityEngine;

public class CommandIntent_ToggleTorque : ICommandIntent
{
    public string UniqueCommandID => string.Empty;
    public const string NAME = "Change Torque State";
    private ISerialHardwareConfiguration hardwareConfiguration;
    bool on;
    bool complete = false;

    public CommandIntent_ToggleTorque(ISerialHardwareConfiguration hardwareConfiguration, bool on)
    {
        this.hardwareConfiguration = hardwareConfiguration;
        this.on = on;
    }

    #region ICommandResponseOwner
    public bool IsTxComplete => complete;

    public bool IsRxComplete => true;

    public bool HandleResponse(object response, ISerialControllerCallbacks callbacks)
    {
        return false;
    }

    public bool BlockStartNewCommandUntilComplete()
    {
        return false;
    }

    public IExecutableCommand GetNextExecutableCommand(SerialCommunicationType communicationType, ICommandConfiguration commandConfiguration, long timeInMS)
    {
        // Set before the link check, so other link types also finish without sending anything.
        complete = true;
        if (communicationType == SerialCommunicationType.Dynamixel)
        {
            DynamixelHardwareConfiguration dynamixelHardwareConfiguration = hardwareConfiguration as DynamixelHardwareConfiguration;
            return new ExecutableCommand_Dynamixel(
                NAME,
                this,
                dynamixelHardwareConfiguration.Id,
                dynamixelHardwareConfiguration.Protocol,
                dynamixelHardwareConfiguration.ControlTable.torque,
                dynamixelHardwareConfiguration.ControlTable.torqueDataLength,
                on ? (uint)1 : (uint)0
            );
        }
        return null;
    }
    #endregion
}
