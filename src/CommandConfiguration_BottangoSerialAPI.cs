using System;
using BotTangoSerial;

/// <summary>
/// How curves are written for a driver on the text serial API, taken from its settings when the
/// driver starts (or when an export is built).
/// </summary>
public class CommandConfiguration_BottangoSerialAPI : ICommandConfiguration
{
    public Func<long> GetLastSyncTime;
    public DriverSignalPrecision curveSignalPrecision;
    public int CurveMovementMultiplier;
    public DriverCurveStrategy DriverCurveStrategy;
    public bool IncludeJITTimeStamps;
    public int CurvesBufferSize;
    public int MaxCurveLeadTimeMS;
    public bool allowInstantCurves;
    public bool offsetCurvesFromLastSync;

    /// <summary>
    /// A curve starting within this many ms of now counts as starting now.
    /// </summary>
    public int NowWiggleRoom = 10;

    public int InstantOnlyTargetHz { get; set; }

    public int MaxCommandLength { get; set; }
}
