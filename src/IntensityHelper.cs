/*
 * Keeps intensities at 1 or above. GetValidIntensity lifts anything under 1 to 1, and Round does
 * the same before rounding to two decimals; for example, 0.4 gives 1 and 12.3456 gives 12.35.
 */
using System;

namespace Qualero.LineGene.Algorithms
{
    public static class IntensityHelper
    {
        public static double Round(double intensity)
        {
            if (intensity < 1)
                return 1;

            return Math.Round(intensity, 2);
        }

        public static double GetValidIntensity(double intensity)
        {
            return intensity < 1 ? 1 : intensity;
        }
    }
}
