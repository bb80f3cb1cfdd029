/*
 * Records an undoable switch of audioKeyframeType in a controller's shared serial settings. The
 * caller supplies the old and new enum values, Apply writes the new one, and Revert restores the
 * old one.
 */
using BotTangoSerial;

/// <summary>
/// How a driver is told of audio keyframes changed.
/// </summary>
public class ControllerAudioKeyframeTypeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly SharedBottangoSerialAPIMetaData.AudioKeyframeType oldValue;
    public readonly SharedBottangoSerialAPIMetaData.AudioKeyframeType newValue;
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerAudioKeyframeTypeChangedCommandState(SerialController controller, SharedBottangoSerialAPIMetaData.AudioKeyframeType oldValue, SharedBottangoSerialAPIMetaData.AudioKeyframeType newValue)
    {
        this.controller = controller;
        // The shared settings object is fetched through the controller's metadata entry once.
        // Every later Apply and Revert writes to that fetched object, not to whatever the entry
        // holds at that time.
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        shared.audioKeyframeType = newValue;
    }

    public void Revert()
    {
        shared.audioKeyframeType = oldValue;
    }
}
