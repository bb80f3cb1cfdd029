/*
 * Runs one calibration step that jogs a motor around a stored start signal, shifted by the motor's
 * saved bolt calibration offset. Configure must run first: it stores the motor, menu and data and
 * reads the offset that SetActive and Wiggle add to every signal. SetActive moves the motor to the
 * shifted start. Wiggle chains three jogs (minimum, then maximum, then back to start), each sent
 * from the previous jog's callback, and marks the step done when the last one finishes.
 */
using System.Collections.Generic;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.Serialization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class BoltCalibrationStep_Wiggle : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI instructionText;

    Motor motor;

    BoltCalibrationMenu menu;
    BoltCalibrationData_Motor motorData;

    const float MOVEMENT_RANGE = 0.1f;

    int offset = 0;

    public void Configure(Motor motor, BoltCalibrationMenu menu, BoltCalibrationData_Motor motorData)
    {
        this.motor = motor;
        this.menu = menu;
        this.motorData = motorData;

        // A motor with no saved offset gives 0, so the raw signals from the data are used
        // unchanged.
        offset = motor.boltCalibrationOffset.GetValueOrDefault();

        instructionText.text = motorData.wiggleStepText;
    }

    public void SetActive(bool active)
    {
        this.gameObject.SetActive(active);
        // Signals are converted to the 0 to 1 range the driver target takes; e.g. min 1000, max
        // 2000, start 1400 and offset 100 give 0.5. InverseLerp clamps, so a shifted signal past
        // the motor's limits lands at 0 or 1.
        float currentNormalized = Mathf.InverseLerp(motor.GetMinSignal(), motor.GetMaxSignal(), motorData.wiggleSignalStart + offset);
        List<IAnimatableDriverTarget> targets = new List<IAnimatableDriverTarget>();

        IAnimatableDriverTarget target_current = new MovementDriverTarget(motor.GetAnimatableDriver(), currentNormalized);
        targets.Add(target_current);

        Jogger.SendJog(targets);
    }

    public void Wiggle()
    {
        float currentNormalized = Mathf.InverseLerp(motor.GetMinSignal(), motor.GetMaxSignal(), motorData.wiggleSignalStart + offset);       
        float minNormalized = Mathf.InverseLerp(motor.GetMinSignal(), motor.GetMaxSignal(), motorData.wiggleSignalMin + offset);       
        float maxNormalized = Mathf.InverseLerp(motor.GetMinSignal(), motor.GetMaxSignal(), motorData.wiggleSignalMax + offset);       

        IAnimatableDriverTarget target_current = new MovementDriverTarget(motor.GetAnimatableDriver(), currentNormalized);
        IAnimatableDriverTarget target_min = new MovementDriverTarget(motor.GetAnimatableDriver(), minNormalized);
        IAnimatableDriverTarget target_max = new MovementDriverTarget(motor.GetAnimatableDriver(), maxNormalized);

        List<IAnimatableDriverTarget> targets_min = new List<IAnimatableDriverTarget>();
        List<IAnimatableDriverTarget> targets_max = new List<IAnimatableDriverTarget>();
        List<IAnimatableDriverTarget> targets_current = new List<IAnimatableDriverTarget>();

        targets_min.Add(target_min);

        targets_max.Add(target_max);

        targets_current.Add(target_current);

        var jogParams1 = new Jogger.JogParams(targets_min);
        var jogParams2 = new Jogger.JogParams(targets_max);
        var jogParams3 = new Jogger.JogParams(targets_current);

        // The completed flag is not checked, so the next jog is sent whatever value it carries.
        jogParams1.onComplete = (bool completed) =>
        {
            Jogger.SendJog(jogParams2);
        };
        jogParams2.onComplete = (bool completed) =>
        {
            Jogger.SendJog(jogParams3);
        };
        jogParams3.onComplete = (bool completed) =>
        {
            menu.MarkStepDone();
        };

        Jogger.SendJog(jogParams1);
    }
}
