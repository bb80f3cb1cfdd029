/*
 * Stores calibration offsets keyed by motor serial identifier. Apply writes each offset to every
 * motor whose identifier matches. Keys with no matching motor change nothing, and several matching
 * motors all get the same offset.
 */
using System.Collections.Generic;
using UnityEngine;
using JalveVio.Bottango.Articulation;

[System.Serializable]
public class SerializedBoltCalibrationPreference
{
    public string boltKey = string.Empty;

    public Dictionary<string, int> calibration = new Dictionary<string, int>();

    public void Apply()
    {
        string serialID;
        foreach(var calibrationKey in calibration.Keys)
        {
            serialID = calibrationKey;

            var allMotors = PartDepot.Instance.GetParts<Motor>();
            foreach(Motor motor in allMotors)
            {
                if(motor.GetSerialIdentifier() == serialID)
                    motor.SetBoltCalibration(calibration[calibrationKey]);
            }
        }
    }

}
