using System.Collections.Generic;
using System.IO;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.Serialization;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The calibration menu for one servo of a kit project. It takes the servo's data from the kit
/// data file (the servos of each kit, by kit key) and runs its step; once the step is marked done
/// the menu can be finished, which closes it. A servo that stops being live and connected closes
/// it too, as nothing can be calibrated then.
/// </summary>
public class BoltCalibrationMenu : BaseMenu, IEventResponder
{
    private const string KIT_DATA_FILE = "BoltCalibrationData.json";

    [SerializeField] BoltCalibrationStep_Wiggle wiggleStep;
    [SerializeField] JalveVioButton doneButton;

    Motor motor;

    public void Configure(Motor motor)
    {
        this.motor = motor;

        string kitData = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, KIT_DATA_FILE));
        List<BoltCalibrationData_Motor> kitServos = JsonConvert.DeserializeObject<Dictionary<string, List<BoltCalibrationData_Motor>>>(kitData)[ProjectDefaults.Instance.defaults.BoltKey];
        BoltCalibrationData_Motor motorData = kitServos.Find(servo => servo.identifier == motor.GetSerialIdentifier());

        doneButton.desiredInteractableState = false;
        wiggleStep.Configure(motor, this, motorData);
        wiggleStep.SetActive(true);

        EventsManager.Instance.RegisterResponder(this, true);
    }

    /// <summary>
    /// The running step is done: the menu can be finished.
    /// </summary>
    public void MarkStepDone()
    {
        doneButton.desiredInteractableState = true;
    }

    public void HandleDone()
    {
        EventsManager.Instance.SendEvent(new UIEvent_HideBoltCalibration());
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        if (baseEvent is UIEvent_ControllerStatusChanged && !motor.LiveAndFullyConnected())
        {
            EventsManager.Instance.SendEvent(new UIEvent_HideBoltCalibration());
        }
    }

    public override void OnDestroy()
    {
        if (EventsManager.Instance != null)
        {
            EventsManager.Instance.RegisterResponder(this, false);
        }
    }
}
