/*
 * Normalizes each well's assay channels against the passive reference dye, in place. Each value is
 * divided by the same reading's reference intensity and multiplied by a per-well reference level.
 * The series version takes that level as the mean of the third to fifth readings, and the
 * single-reading version takes it from the first stored raw reading. Wells without tasks, and
 * wells whose assays already use the reference channel, are left alone, as are wells whose level
 * is not above 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// 被动参考校准算法
    /// </summary>
    public class PassiveReferenceCaliAlg
    {
		public void Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper)
		{
            if (flrs.Count() < 5 ) return;//数据点小于5，前三个重复性差，一起取均值作为归一系数，以减小误差
			int refChannelIndex = exper.Dyes.GetChannelByDye(exper.Calibration.PassiveReferenceDyeName) - 1;

			foreach (Well well in exper.Plate.Wells)
			{
				if (well.Tasks.Count == 0)
					continue;
				var dyes = well.Tasks.SelectMany(task => task.Assays.Select(assay => assay.Dye)).ToList();
				if (dyes.Any(x => x.Channel == refChannelIndex + 1))
				{
					// The assay on the well is ROX.  We do not calibrate passive reference on this well.
                    continue;
				}

                // For example, reference values of 900, 1000 and 1100 give an average of 1000, so
                // a reading with reference 800 and assay value 400 becomes 400 / 800 * 1000 = 500.
                double average = flrs.Skip(2).Take(3).Average(x => x.Intensities[refChannelIndex][well.WellIndex]);
                if (average > 1)//避免被除数太小的情况
				{
					foreach (var dye in dyes)
					{
						foreach (var flr in flrs)
						{
							// The reference channel is never among these dyes, because such wells
							// were skipped, so the divisor is never overwritten part-way through.
							flr.Intensities[dye.Channel - 1][well.WellIndex] = flr.Intensities[dye.Channel - 1][well.WellIndex] / flr.Intensities[refChannelIndex][well.WellIndex] * average;
						}
					}
				}
			}
		} 
		public void CalibrateSingleSampling(RawFlrData flrs, Experiment exper)
		{
			int refChannelIndex = exper.Dyes.GetChannelByDye(exper.Calibration.PassiveReferenceDyeName) - 1;
            foreach (Well well in exper.Plate.Wells)
			{
                if (well.Tasks.Count == 0)
					continue;
				var dyes = well.Tasks.SelectMany(task => task.Assays.Select(assay => assay.Dye)).ToList();
				if (dyes.Any(x => x.Channel == refChannelIndex + 1))
				{
					// The assay on the well is ROX.  We do not calibrate passive reference on this well.
					continue;
				}

				// Here the level comes from the experiment's first stored raw reading, not from
				// the reading being corrected. First throws if RawData is empty.
				Double average = exper.RawData.First().Intensities[refChannelIndex][well.WellIndex];
                if (average > 1)//避免被除数太小的情况
				{
					foreach (var dye in dyes)
					{
                        flrs.Intensities[dye.Channel - 1][well.WellIndex] = flrs.Intensities[dye.Channel - 1][well.WellIndex] / flrs.Intensities[refChannelIndex][well.WellIndex] * average;
					}
				}
			}
        } 
	}
}
