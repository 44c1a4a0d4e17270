/*
 * Divides each well's intensity on every valid channel by that well's volume proportion factor, in
 * place, so wells filled to different levels become comparable. It works either across a whole
 * series of readings or on a single reading. For example, a proportion of 0.8 turns an intensity
 * of 400 into 500.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// 基座校准-体积校准算法
    /// </summary>
    public class FlrProportionCaliAlg
    {
        public void Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper)
        {
            // Proportions must hold an entry for each well index from 0 to the well count minus 1.
            for (int i = 0; i < exper.GetWellCount(); i++)
            {
                double proportion = exper.Calibration.FlrProportion.Proportions[i];
                // A well with a proportion below 0.1 is left unscaled.
                if (proportion < 0.1) continue;
                foreach (RawFlrData flr in flrs)
                {
                    for (byte index = 0; index < exper.GetValidChannelCount(); index++)
                        flr.Intensities[index][i] /= proportion;
                }
            }
        }
		/// <summary>
		/// This is the same scaling as Calibrate, applied to one reading. Wells below 0.1 are again
		/// skipped.
		/// </summary>
		public void CalibrateSingleSampling(RawFlrData flrs, Experiment exper)
        {
            for (int i = 0; i < exper.GetWellCount(); i++)
            {
                double proportion = exper.Calibration.FlrProportion.Proportions[i];
                if (proportion < 0.1) continue;
                
                    for (byte index = 0; index < exper.GetValidChannelCount(); index++)
                        flrs.Intensities[index][i] /= proportion;
            }
        }
    }
}
