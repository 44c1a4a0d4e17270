/*
 * Computes a fluorescence threshold for one assay target and stores it in the target's Ct setting.
 * Each S-curve fit and intensity series is read from the target, and all the series are joined
 * into one flat array. That data goes to Alg01, which does the actual search. Calculate uses every
 * well and rescales the result. Calculate_STD uses only standard wells with a positive knee cycle,
 * and only when there are more than two of them with distinct enough concentrations.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class BestThresholdCaliArg
    {
        public void Calculate(ICtAnalyzedTarget target)
        {
            target.Logger.Debug("BestThresholdCaliArg.Calculate DetectorName={0}", target.Assay.Detector.Name);

            // Starts at zero and is filled in by reference by Alg01.CalculateBestThreshold.
            double threshold = 0;
            var scurveResults = new List<Alg01.SCurveFittingResult>();
            var fluorescence = new List<double>();

            // Taken from the last well read, so every well is expected to have the same number of
            // cycles; the flat fluorescence array is well-major, one block of cycleCount values
            // per well.
            int cycleCount = 0;
            foreach (AnalyzedWell well in target.Wells)
            {
                // The Dictionary indexer throws if a well has no fit, so S-curve fitting has to
                // run for every well before this.
                scurveResults.Add(target.SCurveResults[well]);
                var intensities = target.QuanIntensities[well.WellIndex];
                cycleCount = intensities.Length;

                fluorescence.AddRange(intensities);
                if (target.Logger.IsDebugEnabled)
                    target.Logger.Debug("WellIndex={0},Intensities={1}", well.WellIndex, string.Join(",", intensities));
            }

            Alg01.CalculateBestThreshold(scurveResults.ToArray(), fluorescence.ToArray(), target.Wells.Count, cycleCount, ref threshold);
            target.Logger.Debug("Alg01.CalculateBestThreshold={0}", threshold);

            // Scales the raw result by 50 and rounds to two decimals. For example, a raw 1.2 gives
            // 60, while a raw 0.9 gives 45, which the next line lowers to 40.
            threshold = System.Math.Round(threshold * 50, 2);
            if (threshold < 50) threshold = 40;

            target.CtSetting.Threshold = threshold;
        }

        public bool Calculate_STD(ICtAnalyzedTarget target)
        {
            target.Logger.Debug("BestThresholdCaliArg.Calculate_STD DetectorName={0}", target.Assay.Detector.Name);

            double threshold = 0;

            var scurveResults = new List<Alg01.SCurveFittingResult>();
            var fluorescence = new List<double>();
            var con_std = new List<double>();

            int nCycleCounts = 0;
            foreach (AnalyzedWell uiWell in target.Wells.Where(x => x.TaskType == AssayTaskType.Standard))
            {
                // Wells whose fit found no knee cycle contribute nothing: no fit, no intensities
                // and no concentration.
                if (target.SCurveResults[uiWell].KneeCycle > 0)
                {
                    scurveResults.Add(target.SCurveResults[uiWell]);
                    var intensities =target.QuanIntensities[uiWell.WellIndex];
                    nCycleCounts = intensities.Length;

                    fluorescence.AddRange(intensities);
                    con_std.Add(uiWell.KnownConcentration);

                    if (target.Logger.IsDebugEnabled)
                        target.Logger.Debug("WellIndex={0},Intensities={1}", uiWell.WellIndex, string.Join(",", intensities));
                }
            }

            // Needs at least three fitted standards and at least three concentration levels that
            // differ enough; otherwise the existing threshold is left as it is.
            if (scurveResults.Count > 2 && CountValidStdCon(con_std) > 2)
            {
                int ret = Alg01.CalculateBestThreshold_STD(scurveResults.ToArray(),con_std.ToArray(), fluorescence.ToArray(), scurveResults.Count, nCycleCounts, ref threshold);
                target.Logger.Debug("Alg01.CalculateBestThreshold_STD={0}", threshold);

                // A non-zero code means the search failed, so the setting stays unchanged and
                // false is returned.
                if (ret == 0)
                {
                    target.CtSetting.Threshold = threshold;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts concentration levels in ascending order. A value counts only if it is at least
        /// 0.1% above the last counted value. For example, 1, 1.0005 and 2 give 2, because 1.0005
        /// is within 0.001 of 1.
        /// </summary>
        private int CountValidStdCon(List<double> con_std)
        {
            if (con_std == null || con_std.Count == 0)
                return 0;

            var cons = con_std.Distinct().OrderBy(x => x);

            var deltaMax = -1.0;
            var validCons = 0;
            foreach (var x in cons)
            {
                if (deltaMax < 0 || (x - deltaMax) >= 0.001 * deltaMax)
                {
                    validCons++;
                    deltaMax = x;
                }
            }

            return validCons;
        }
    }
}
