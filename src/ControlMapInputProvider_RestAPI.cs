using System.Collections.Generic;
using BotTangoSerial;
using Newtonsoft.Json;

/// <summary>
/// An input fed by the REST API: requests naming its "inputIdentifier" give the value that moves
/// the part of its control map.
/// </summary>
public class ControlMapInputProvider_RestAPI
{
    [JsonProperty] public string inputIdentifier = string.Empty;
    [JsonIgnore] public MovementLiveControlMap controlMap;

    /// <summary>
    /// Moves the part to the value at once: the hardware through the movement manager (merged into
    /// whatever plays), the studio's view through the animation player, which keys it while
    /// recording.
    /// </summary>
    public void RecieveValue(float value)
    {
        IAnimatableDriver driver = controlMap.GetPart().GetAnimatableDriver();
        BezierCurve instantCurve = new BezierCurve(new Point(0, value), new Point(0, value));
        List<IMovementCurve> curves = new List<IMovementCurve> { new CurvedDriverMovementCurve(driver, instantCurve, driver.GetHardwareEffectors(false)) };
        MovementManager.Instance.Move(new MovementManager.MovementSequence(curves, null, null, 0), MovementManager.MergeType.MergeNewCurvesIntoExistingSequence);
        AnimationManager.Instance.animationPlayer.ReceiveLiveInput(new MovementDriverTarget(driver, value));
    }
}
