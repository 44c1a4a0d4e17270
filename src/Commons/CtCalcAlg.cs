/*
 * Turns each well's raw quantification intensities into Ct values. It subtracts a per-well
 * baseline in place, optionally picks a threshold, and then finds where each curve crosses that
 * threshold. The max-second-derivative path takes Ct straight from the S-curve knee and only
 * shifts the baseline. Other algorithms fill automatic baseline ranges into the well settings,
 * subtract the range average, choose a threshold and interpolate Ct. Every step changes the arrays
 * in target.QuanIntensities and the values in target.CtSetting, so each step sees the earlier
 * steps' output and their order matters. Floors of 0.01 keep values positive wherever they are
 * applied, as the base-10 logarithms in the interpolation need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CtCalcAlg
    {
        public void Calculate(ICtAnalyzedTarget target)
        {
            if (target.Logger.IsDebugEnabled)
            {
                target.Logger.Debug("CtCalcAlg.Calculate start.");
                foreach (var item in target.QuanIntensities)
                    target.Logger.Debug("WellIndex={0},Intensities={1}", item.Key, String.Join(",", item.Value));
            }

            String algorithmName = target.AlgorithmName;
            // On this path Ct is the knee cycle and CalculateCt is never reached, so no threshold
            // is used; the subtraction only shifts each curve by the average of its S-curve
            // baseline range.
            if (algorithmName == AlgorithmNames.Ct.MaxSecondDerivative)
            {// baseline使用纠正值
                foreach (var well in target.Wells)
                    well.Ct = target.SCurveResults[well].KneeCycle;
                ZeroBaseline(target, (_, well) =>
                {
                    var sCurveResult = target.SCurveResults[well];
                    var startCycle = sCurveResult.BaselineStartCycle;
                    var endCycle = sCurveResult.BaselineEndCycle;
                    // An end cycle of 0 means no range was found, so cycles 3 to 5 (1-based) are
                    // used instead, i.e. Skip(2).Take(3) averages array elements 2, 3 and 4.
                    if (endCycle == 0)
                    {
                        startCycle = 3;
                        endCycle = 5;
                    }
                    return target.QuanIntensities[well.WellIndex].Skip(startCycle - 1).Take(endCycle - startCycle + 1).Average();
                }, 0.01);
            }
            else
            {
                if (algorithmName == AlgorithmNames.Ct.Linreg || algorithmName == AlgorithmNames.Ct.Default)
                {
                    // For Linreg and Default the linear-regression baseline is subtracted first,
                    // and the range-average subtraction below then works on these already shifted
                    // values.
                    ZeroBaselineLinreg(target);
                }
                // Must run before ZeroBaselineByBaselineRange, which reads BaselineStart and
                // BaselineEnd from the well settings filled in here.
                CalculateAutoBaseline(target);
                ZeroBaselineByBaselineRange(target, 0.01);
                if (target.Logger.IsDebugEnabled)
                {
                    target.Logger.Debug("ZeroBaselineByBaselineRange end.");
                    foreach (var item in target.QuanIntensities)
                        target.Logger.Debug("WellIndex={0},Intensities={1}", item.Key, String.Join(",", item.Value));
                }

                // Linreg and Default pick the threshold through BestThresholdCaliArg.Calculate.
                // Other algorithms use CalculateAutoThreshold and then floor every intensity at
                // 0.01, including wells whose baseline was not positive and so were never floored
                // by ZeroBaseline.
                if (target.CtSetting.AutomaticThreshold)
                {
                    if (algorithmName == AlgorithmNames.Ct.Linreg || algorithmName == AlgorithmNames.Ct.Default)
                    {
                        var cali = new BestThresholdCaliArg();
                        cali.Calculate(target);
                    }
                    else
                    {
                        CalculateAutoThreshold(target);
                        foreach (var item in target.QuanIntensities)
                        {
                            for (int i = 0; i < item.Value.Length; i++)
                                if (item.Value[i] < 0.01)
                                    item.Value[i] = 0.01;
                        }
                    }
                }
                // Without automatic threshold, the threshold already stored in CtSetting is used
                // as is.
                CalculateCt(target);
                if (target.Logger.IsDebugEnabled)
                {
                    target.Logger.Debug("CtCalcAlg.Calculate end.");
                    foreach (var item in target.QuanIntensities)
                        target.Logger.Debug("WellIndex={0},Intensities={1}", item.Key, String.Join(",", item.Value));
                }
            }
        }
        /// <summary>
        /// Copies S-curve baseline ranges into each well setting flagged AutomaticBaseline whose
        /// well is present; manual well settings keep their own ranges.
        /// </summary>
        private void CalculateAutoBaseline(ICtAnalyzedTarget target)
        {
            var autoWellSettings = target.CtSetting.WellSettings.Where(x => x.AutomaticBaseline).ToList();
            foreach (var wellSetting in autoWellSettings)
            {
                var well = target.Wells.FirstOrDefault(x => x.WellIndex == wellSetting.WellIndex);
                if (well != null)
                {
                    var sCurveResult = target.SCurveResults[well];
                    wellSetting.BaselineStart = sCurveResult.BaselineStartCycle;
                    wellSetting.BaselineEnd = sCurveResult.BaselineEndCycle;
                }
            }
            // count is the length of the first well's intensity array.
            int count = target.QuanIntensities.Values.First().Count();
            foreach (var well in target.SCurveResults.Keys)
            {
                // An end cycle of 32767 is replaced by the cycle count for every well with an
                // S-curve result, whether or not its baseline is automatic.
                if (target.SCurveResults[well].BaselineEndCycle == 32767)
                    target.CtSetting.WellSettings.First(x => x.WellIndex == well.WellIndex).BaselineEnd = count;
            }
        }

        /// <summary>
        /// Subtracts each well's LinregBaseline from its curve, flooring the results at 0.01.
        /// </summary>
        private static void ZeroBaselineLinreg(ICtAnalyzedTarget target)
        {
            ZeroBaseline(target, (x, y) => x.SCurveResults[y].LinregBaseline, 0.01);
        }
        private static void ZeroBaselineByBaselineRange(ICtAnalyzedTarget target, double? minIntensity)
        {
            ZeroBaseline(target, (x, y) =>
            {
                var ws = x.CtSetting.WellSettings.Find(y.WellIndex);
                var startCycle = ws.BaselineStart;
                var endCycle = ws.BaselineEnd;
                // A baseline end of 0 falls back to cycles 3 to 5, with the end clamped to the
                // array length; a 4-cycle run gives cycles 3 to 4.
                if (endCycle == 0)
                {
                    startCycle = 3;
                    endCycle = Math.Min(5, x.QuanIntensities[y.WellIndex].Length);
                }
                if (target.Logger.IsDebugEnabled)
                    target.Logger.Debug("ZeroBaselineByBaselineRange WellIndex={0},startCycle={1},endCycle={2}", ws.WellIndex, startCycle, endCycle);

                return x.QuanIntensities[y.WellIndex].Skip(startCycle - 1).Take(endCycle - startCycle + 1).Average();
            }, minIntensity);
        }
        /// <summary>
        /// Subtracts one baseline value from every intensity of each well, in place. When the
        /// provider returns 0 or less, the well is left untouched, with no flooring either. With
        /// minIntensity set, results below it are raised to it. Example: baseline 50 and intensity
        /// 48 give -2, which becomes 0.01.
        /// </summary>
        private static void ZeroBaseline(ICtAnalyzedTarget target, Func<ICtAnalyzedTarget, AnalyzedWell, double> baselineProivder, double? minIntensity)
        {
            foreach (var wellIndex in target.QuanIntensities.Keys)
            {
                var well = target.Wells.Where(x => x.WellIndex == wellIndex).First();
                var intensities = target.QuanIntensities[wellIndex];

                double baseline = baselineProivder(target, well);
                if (baseline > 0)
                {
                    for (int i = 0; i < intensities.Length; i++)
                    {
                        intensities[i] = intensities[i] - baseline;

                        if (minIntensity.HasValue && intensities[i] < minIntensity.Value)
                            intensities[i] = minIntensity.Value;
                    }
                }
            }
        }

        /// <summary>
        /// A well left with Ct 0 has its whole curve replaced by 0.01, so wells without a Ct come
        /// out flat.
        /// </summary>
        private void CalculateCt(ICtAnalyzedTarget target)
        {
            foreach (var wellIndex in target.QuanIntensities.Keys)
            {
                var well = target.Wells.Where(x => x.WellIndex == wellIndex).First();
                CalculateCt(target, well);
                if (well.Ct == 0)
                {
                    var intensities = target.QuanIntensities[well.WellIndex];
                    for (int i = 0; i < intensities.Length; i++)
                    {
                        intensities[i] = 0.01;
                    }
                }
            }
        }
        /// <summary>
        /// Ct starts at 0 and stays 0 when the threshold is 0, the baseline end is below 1, or the
        /// baseline end reaches the array length.
        /// </summary>
        private void CalculateCt(ICtAnalyzedTarget target, AnalyzedWell well)
        {
            well.Ct = 0;
            if (target.CtSetting.Threshold == 0)
                return;
            
            var baselineEnd = target.CtSetting.WellSettings.Find(well.WellIndex).BaselineEnd;
            if (baselineEnd < 1)
                return;
            
            var intensities = target.QuanIntensities[well.WellIndex];
            if (baselineEnd >= intensities.Length)
                return;
            
            // The search starts just after the baseline range (index baselineEnd is cycle
            // baselineEnd+1) and stops at the first pair of neighbours that bracket the threshold.
            // Example: threshold 100, intensities[i]=50, intensities[i+1]=200 give Ct = i+1 +
            // (2-1.699)/(2.301-1.699) = i+1.5.
            for (int i = baselineEnd; i < intensities.Length - 1; i++)
            {//Ct=InterpolatedCycle+(LogThreshold-Log(Intensity))/(Log(NextIntensity)-Log(Intensity))
                if (intensities[i] <= target.CtSetting.Threshold && intensities[i + 1] >= target.CtSetting.Threshold)
                {
                    // Equal neighbours that bracket the threshold both equal it, so Ct is the
                    // first point's cycle and the 0/0 division is avoided.
                    if (intensities[i] == intensities[i + 1])
                        well.Ct = i + 1;
                    else
                        well.Ct = i + 1 + (Math.Log10(target.CtSetting.Threshold) - Math.Log10(intensities[i])) / (Math.Log10(intensities[i + 1]) - Math.Log10(intensities[i]));
                    break;
                }
            }
            //Ct=(LogThreshold-Log(blStartIntesity))/(Log(nextIntensity)-Log(blStartIntesity))+blStart
            if (well.Ct == 0
                && !intensities.Skip(baselineEnd).Any(x => x < target.CtSetting.Threshold))
            {//如果有部分点，则不进行此项计算
                // No crossing and no point below the threshold after the baseline means the curve
                // already starts above it. Ct is then extrapolated back between the last baseline
                // point and the next one. Example: baselineEnd 10, threshold 100,
                // intensities[9]=200, intensities[10]=400 give (2-2.301)/(2.602-2.301)+10 = 9.
                well.Ct = (Math.Log10(target.CtSetting.Threshold) - Math.Log10(intensities[baselineEnd - 1])) / (Math.Log10(intensities[baselineEnd]) - Math.Log10(intensities[baselineEnd - 1])) + baselineEnd;
            }
            // Results below 0.001, including negative extrapolations, count as no Ct; values from
            // 0.001 up to 1 are raised to 1.
            if (well.Ct < 0.001)
                well.Ct = 0;
            else if (well.Ct < 1)
                well.Ct = 1;
        }

        /// <summary>
        /// When Calculate_STD returns true nothing more is done here. Otherwise the threshold comes
        /// from the sample standard deviation of all baseline-range intensities, pooled from wells
        /// with BaselineStart above 0. It is then clamped to CalculateConfig's minimum and maximum.
        /// </summary>
        private void CalculateAutoThreshold(ICtAnalyzedTarget target)
        {
            var cali = new BestThresholdCaliArg();
            if (cali.Calculate_STD(target))
                return;

            var maxThreshold = CalculateConfig.MaxThreshold;
            var minThreshold = CalculateConfig.MinThreshold;


            var baseline = new List<double>();
            foreach (var ws in target.CtSetting.WellSettings.Where(x => x.BaselineStart > 0))
            {
                baseline.AddRange(target.QuanIntensities[ws.WellIndex].Skip(ws.BaselineStart - 1).Take(ws.BaselineEnd - ws.BaselineStart + 1));
            }
            // One point or none gives no standard deviation, so a fixed threshold of 100 is used,
            // and the min/max clamp is skipped.
            if (baseline.Count() <= 1)
            {
                target.CtSetting.Threshold = 100;
                return;
            }

            var avg = baseline.Average();
            var sd = baseline.Select(x => Math.Pow(x - avg, 2)).Sum() / (baseline.Count() - 1);
            sd = Math.Sqrt(sd);
            target.Logger.Debug("Alg.CalculateAutoThreshold sd={0}", sd);
            // Example: sd 15 gives 150 because 10*sd exceeds 100, while sd 8 gives 100+24 = 124.
            target.CtSetting.Threshold = sd * 10 > 100 ? sd * 10 : 100 + sd * 3;
            if (target.CtSetting.Threshold > maxThreshold)
                target.CtSetting.Threshold = maxThreshold;
            else if (target.CtSetting.Threshold < minThreshold)
                target.CtSetting.Threshold = minThreshold;
        }
    }
}
