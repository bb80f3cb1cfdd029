/*
 * Records an undoable change of a controller's signal range along with the per-motor signal edits
 * it caused. Apply and Revert both set the range on the shared settings, then write the stored
 * min, max and start signals back to each listed motor. The six dictionaries start empty and are
 * public, so the code making the change fills them. A motor missing from a dictionary keeps its
 * current value for that signal.
 */
using System.Collections.Generic;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;

/// <summary>
/// The widest signal range a driver's motors take changed. Moving to the standard range may have
/// clamped motors: the signals that changed are kept per motor, before and after, and put back too.
/// </summary>
public class ControllerMaxSignalRangeChangedCommandState : ICommandState
{
    public readonly SerialController controller;
    public readonly MaxMotorSignalRange oldValue;
    public readonly MaxMotorSignalRange newValue;
    /// <summary>
    /// Only motors whose signal changed need entries. For example, if a motor's min went from 500
    /// to 544, oldMinVals maps it to 500 and newMinVals to 544, so undo writes 500 back.
    /// </summary>
    public readonly Dictionary<Motor, int> oldMinVals = new Dictionary<Motor, int>();
    public readonly Dictionary<Motor, int> newMinVals = new Dictionary<Motor, int>();
    public readonly Dictionary<Motor, int> oldMaxVals = new Dictionary<Motor, int>();
    public readonly Dictionary<Motor, int> newMaxVals = new Dictionary<Motor, int>();
    public readonly Dictionary<Motor, int> oldHomeVals = new Dictionary<Motor, int>();
    public readonly Dictionary<Motor, int> newHomeVals = new Dictionary<Motor, int>();
    private readonly SharedBottangoSerialAPIMetaData shared;

    public ControllerMaxSignalRangeChangedCommandState(SerialController controller, MaxMotorSignalRange oldValue, MaxMotorSignalRange newValue)
    {
        this.controller = controller;
        shared = SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata;
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public void Apply()
    {
        Set(newValue, newMinVals, newMaxVals, newHomeVals);
    }

    public void Revert()
    {
        Set(oldValue, oldMinVals, oldMaxVals, oldHomeVals);
    }

    private void Set(MaxMotorSignalRange range, Dictionary<Motor, int> minVals, Dictionary<Motor, int> maxVals, Dictionary<Motor, int> homeVals)
    {
        // The range is written first, and then each dictionary is applied in turn: min, max, then
        // home.
        shared.signalRange = range;
        foreach (KeyValuePair<Motor, int> minVal in minVals)
        {
            minVal.Key.minSignal = minVal.Value;
        }
        foreach (KeyValuePair<Motor, int> maxVal in maxVals)
        {
            maxVal.Key.maxSignal = maxVal.Value;
        }
        foreach (KeyValuePair<Motor, int> homeVal in homeVals)
        {
            // Home values are stored in the motor's startSignal.
            homeVal.Key.startSignal = homeVal.Value;
        }
    }
}
