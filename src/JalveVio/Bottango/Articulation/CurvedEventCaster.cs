using BotTangoSerial;
using Newtonsoft.Json;
using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// A colour light on a driver, known to it by the identifier the user gave it. Its movement
    /// (0..1) is its brightness: from off to its full colour.
    /// </summary>
    public class CurvedEventCaster : EffectorPart
    {
        [JsonProperty] public string identifier = string.Empty;
        [JsonProperty] public Color color = Color.white;

        /// <summary>
        /// The colour shown at a movement.
        /// </summary>
        private Color GetColorForMovement(float movement)
        {
            return new Color(color.r * movement, color.g * movement, color.b * movement);
        }

        /// <summary>
        /// Registered with the colour of the target when given one, otherwise of its start.
        /// </summary>
        public override ISerialHardwareConfiguration GenerateSerialHardwareConfiguration(IAnimatableDriverTarget target)
        {
            float movement = target is MovementDriverTarget movementTarget ? movementTarget.targetMovement : GetStartMovement();
            return new ColorEventCasterHardwareConfiguration(identifier, () => GetColorForMovement(movement));
        }

        /// <summary>
        /// A fade from the colour at the curve's start to the colour at its end.
        /// </summary>
        public override ISerialCurve ConvertCurveToSerialCurve(BezierCurve curve)
        {
            return new ColorCurve(curve.StartTime, curve.EndTime, GetColorForMovement(curve.Start.Y), GetColorForMovement(curve.End.Y));
        }
    }
}
