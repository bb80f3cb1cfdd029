using BotTangoSerial;
using Newtonsoft.Json;
using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// A servo or stepper moving between its min and max signal, starting at its start signal.
    /// </summary>
    public class Motor : EffectorPart
    {
        public enum HardwareType
        {
            PinServo,
            I2CServo,
            PinStepper,
            StepDirStepper
        }

        [JsonProperty] public HardwareType hardwareType;
        [JsonProperty] public int pin;
        [JsonProperty] public int i2cAddress;
        [JsonProperty] public int[] stepperPins = new int[4];
        [JsonProperty] public bool clockwiseIsLow;
        [JsonProperty] public int minSignal;
        [JsonProperty] public int maxSignal;
        [JsonProperty] public int maxSpeed;
        [JsonProperty] public int startSignal;

        /// <summary>
        /// A kit servo's calibration: how far each of its signals is shifted to suit the servo as
        /// mounted. Null while uncalibrated. It comes from the saved calibration, not the part.
        /// </summary>
        [JsonIgnore] public int? boltCalibrationOffset;

        public int GetMinSignal()
        {
            return minSignal + boltCalibrationOffset.GetValueOrDefault();
        }

        public int GetMaxSignal()
        {
            return maxSignal + boltCalibrationOffset.GetValueOrDefault();
        }

        /// <summary>
        /// The start signal's place in the signal range.
        /// </summary>
        protected override float GetStartMovement()
        {
            return Mathf.InverseLerp(GetMinSignal(), GetMaxSignal(), GetHomeSignal());
        }

        public int GetHomeSignal()
        {
            return startSignal + boltCalibrationOffset.GetValueOrDefault();
        }

        public void SetBoltCalibration(int offset)
        {
            boltCalibrationOffset = offset;
            SendSignalBounds();
        }

        public void ResetBoltCalibration()
        {
            boltCalibrationOffset = null;
            SendSignalBounds();
        }

        /// <summary>
        /// A running driver takes the servo's shifted signal bounds at once.
        /// </summary>
        private void SendSignalBounds()
        {
            SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(this);
            if (controller != null && controller.IsStarted)
            {
                controller.AddPriorityCommand(new CommandIntent_UpdateSignalBounds(GenerateSerialHardwareConfiguration(null)));
            }
        }

        /// <summary>
        /// The servo's driver is live and its board has answered the handshake.
        /// </summary>
        public bool LiveAndFullyConnected()
        {
            SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(this);
            return controller != null && SerialCommsManager.Instance.live && SerialCommsManager.Instance.controllerMetaData[controller].Status == SerialControllerStatus.Connected;
        }

        /// <summary>
        /// On a driver held to the standard signal range, the min, max and home signals are clamped to
        /// what the stock driver stores, a 16 bit signed number; the extended range holds any.
        /// </summary>
        public void ReclampSignalRange()
        {
            SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(this);
            if (controller == null || SerialCommsManager.Instance.controllerMetaData[controller].communicationTypeMetaData.sharedSerialAPIMetadata?.signalRange != MaxMotorSignalRange.Standard)
            {
                return;
            }
            minSignal = System.Math.Clamp(minSignal, short.MinValue, short.MaxValue);
            maxSignal = System.Math.Clamp(maxSignal, short.MinValue, short.MaxValue);
            startSignal = System.Math.Clamp(startSignal, short.MinValue, short.MaxValue);
        }

        public override ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target)
        {
            switch (hardwareType)
            {
                case HardwareType.I2CServo:
                    return new I2CServoHardwareConfiguration(i2cAddress, pin, GetMinSignal(), GetMaxSignal(), maxSpeed, GetHomeSignal);
                case HardwareType.PinStepper:
                    return new PinStepperHardwareConfiguration(stepperPins[0], stepperPins[1], stepperPins[2], stepperPins[3], GetMinSignal(), GetMaxSignal(), maxSpeed, GetHomeSignal);
                case HardwareType.StepDirStepper:
                    return new StepDirStepperHardwareConfiguration(stepperPins[0], stepperPins[1], clockwiseIsLow, GetMinSignal(), GetMaxSignal(), maxSpeed, GetHomeSignal);
                default:
                    return new PinServoHardwareConfiguration(pin, GetMinSignal(), GetMaxSignal(), maxSpeed, GetHomeSignal);
            }
        }
    }
}
