using System.Collections.Generic;
using BotTangoSerial;
using UnityEngine;

/// <summary>
/// Fits movement curves to time-ordered samples: each curve runs straight from one sample to a
/// later one, as far as every sample between stays within the allowed error of it.
/// </summary>
public class SamplesToMovementCurveGenerator
{
    private readonly List<CurveGenerationSample> samples;

    public SamplesToMovementCurveGenerator(List<CurveGenerationSample> samples)
    {
        this.samples = samples;
    }

    /// <summary>
    /// Consecutive curves covering the first to the last sample; one curve for fewer than three
    /// samples.
    /// </summary>
    public List<IMovementCurve> ConvertSamplesToCurves(float maxError)
    {
        List<IMovementCurve> curves = new List<IMovementCurve>();
        int first = 0;
        while (first < samples.Count - 1)
        {
            int last = first + 1;
            while (last + 1 < samples.Count && Fits(first, last + 1, maxError))
            {
                last++;
            }

            IAnimatableDriver driver = samples[first].driverTarget.GetAnimatableDriver();
            BezierCurve line = new BezierCurve(new Point(samples[first].timeInMS, Movement(first)),
                                               new Point(samples[last].timeInMS, Movement(last)));
            curves.Add(new CurvedDriverMovementCurve(driver, line, driver.GetHardwareEffectors(false)));
            first = last;
        }
        return curves;
    }

    private bool Fits(int first, int last, float maxError)
    {
        long span = samples[last].timeInMS - samples[first].timeInMS;
        for (int i = first + 1; i < last; i++)
        {
            float along = span == 0 ? 0f : (float)(samples[i].timeInMS - samples[first].timeInMS) / span;
            float onLine = Movement(first) + (Movement(last) - Movement(first)) * along;
            if (Mathf.Abs(Movement(i) - onLine) > maxError)
            {
                return false;
            }
        }
        return true;
    }

    private float Movement(int index)
    {
        return (samples[index].driverTarget as MovementDriverTarget).targetMovement;
    }
}
