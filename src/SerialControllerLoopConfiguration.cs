/*
 * Per-run settings for a controller's communication loop, plus helpers that list candidate ports.
 * Both helpers scan /dev for tty entries and return the same list of full device paths.
 */
using System.Collections.Generic;
using UnityEngine;

public class SerialControllerLoopConfiguration
{
    public int responseTimeoutMS => 1000;//one second 

    //display
    public string portDisplayName;
    public SerialCommunicationType serialCommunicationType;
    public IBridgeStartArguments BridgeStartArguments;
    public bool TrySyncronizeCurveWrites;
}

public static class SerialPortsUtility
{
    public static List<string> GetAllPossiblePorts()
    {
        List<string> retVal = new List<string>();

        // Directory.GetFiles returns full paths such as "/dev/ttyUSB0", and it throws if /dev does
        // not exist.
        string[] ttys = System.IO.Directory.GetFiles("/dev/", "tty*");

        foreach (string dev in ttys)
        {
            retVal.Add(dev);
        }

        return retVal;
    }
    /// <summary>
    /// Returns the same scan as GetAllPossiblePorts, with a warning logged on each call.
    /// </summary>
    public static List<string> GetAllPossibleBoltPorts()
    {
        List<string> retVal = new List<string>();

        Debug.LogWarning("Todo: make better for linux.");
        string[] ttys = System.IO.Directory.GetFiles("/dev/", "tty*");
        foreach (string dev in ttys)
        {
            retVal.Add(dev);
        }

        return retVal;
    }
}
