/*
 * Shows whether a motor has a saved bolt calibration offset and lets the user open the calibration
 * menu or reset the offset. Configure stores the motor, sets the check, cross and reset objects
 * from whether an offset exists, and registers for events. The same three objects are recomputed
 * after a confirmed reset and whenever the calibration menu is hidden. Each frame, the button's
 * interactable state follows whether the motor is live and fully connected.
 */
using UnityEngine;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using JalveVio.Bottango.UI;

public class BoltHardwareStatusCalibrationButton : MonoBehaviour, IEventResponder
{
    Motor motor;

    [SerializeField] GameObject calibratedCheck;
    [SerializeField] GameObject calibratedX;
    [SerializeField] GameObject resetButton;
    [SerializeField] JalveVioButton thisButton;

    public void Configure(Motor motor)
    {
        this.motor = motor;

        bool calibrated = motor.boltCalibrationOffset.HasValue;

        calibratedCheck.SetActive(calibrated);
        calibratedX.SetActive(!calibrated);
        resetButton.SetActive(calibrated);

        thisButton.desiredInteractableState = motor.LiveAndFullyConnected();

        EventsManager.Instance.RegisterResponder(this, true);
    }

    /// <summary>
    /// The null check lets destruction go ahead when no events manager instance exists.
    /// </summary>
    void OnDestroy()
    {
        if(EventsManager.Instance != null)
            EventsManager.Instance.RegisterResponder(this, false);
    }

    void Update()
    {
        // Update can run before Configure has set a motor, so it returns until one exists.
        if(motor == null)
            return;

        thisButton.desiredInteractableState = motor.LiveAndFullyConnected();
    }

    public void HandleClick()
    {
        EventsManager.Instance.SendEvent(new UIEvent_ShowBoltCalibration(motor));
    }

    public void HandleReset()
    {        
        // The reset and the refresh of the three objects run only if the user confirms in the
        // modal.
        GenericModalData modalData = new GenericModalData("Reset Calibration?", "Do you want to reset the calibration back to default settings on this servo?", () =>
        {
            motor.ResetBoltCalibration();
            
            bool calibrated = motor.boltCalibrationOffset.HasValue;

            calibratedCheck.SetActive(calibrated);
            calibratedX.SetActive(!calibrated);
            resetButton.SetActive(calibrated);
        });

        EventsManager.Instance.SendEvent(new UIEvent_ShowGenericModal(modalData));     
    }

    public void HandleEvent(BaseEvent baseEvent)
    {
        // When the calibration menu closes, the icons and the reset button are refreshed because
        // an offset may have been saved.
        if(baseEvent is UIEvent_HideBoltCalibration)
        {
            bool calibrated = motor.boltCalibrationOffset.HasValue;

            calibratedCheck.SetActive(calibrated);
            calibratedX.SetActive(!calibrated);
            resetButton.SetActive(calibrated);
        }
    }
}
