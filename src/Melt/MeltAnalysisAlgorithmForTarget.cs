/*
 * Produces per-well melt results for one target. Execute reads each well's intensities for the
 * target's channel, smooths them a number of times that depends on the temperature step, and
 * records a MeltWcResult. DoFitting then fills that result. It orders the data by rising
 * temperature, runs the native fit, and splits the native output into a derivative curve and a
 * list of (temperature, derivative) peaks.
 */
using Qualero.LineGene.Models;
using System;
using System.Linq;
using System.Runtime.InteropServices;
namespace Qualero.LineGene.Algorithms.Melt
{
    public class MeltAnalysisAlgorithmForTarget
    {
        [DllImport("alg02.dll")]
        private static extern int fmm_spline(int n, double[] x, double[] y, double[] b, double[] c, double[] d);
        
        /// <summary>
        /// Needs at least two temperatures, and temps and intensities of equal length.
        /// </summary>
        private void DoFitting(double[] temps, double[] intensities, MeltWcResult result, MeltAssayAnalysisSetting assaySetting, double max_b, bool IsCy5RowDataAnalysis)
        {
            int count = temps.Length;
            // The temperature step in tenths, clamped to 1..10; a step of 0.5 gives 5, and a step
            // of 2 gives 10. It sets how many derivative values are kept per interval.
            int resultStep = (int)Math.Round(Math.Abs(temps[1] - temps[0]) * 10);
            resultStep = resultStep >= 10 ? 10 : resultStep;
            resultStep = resultStep < 1 ? 1 : resultStep;

            A02Melt.ControlParams controlParams = A02Melt.EmptyControlParams;
            if (assaySetting != null)
            {
                controlParams = new A02Melt.ControlParams
                {
                    Used = assaySetting.Used,
                    MinTm = assaySetting.MinTm,
                    MinWidth = assaySetting.MinWidth,
                    MaxWidth = assaySetting.MaxWidth,
                    PeakSpace = assaySetting.PeakSpace,
                    PeakCloseFactor = assaySetting.PeakCloseFactor,
                };
            }
            //判断是否降温分析
            bool IsDecreaseTemp = false;
            // The native fit is given rising temperatures; falling data is reversed here and the
            // derivatives are reversed back afterward, so they line up with the caller's order.
            if (temps.First() > temps.Last())
            {
                IsDecreaseTemp = true;
                temps = temps.Reverse().ToArray();
                intensities = intensities.Reverse().ToArray();
            }
            // The first count*10 slots hold derivative values and the peaks follow them; with
            // count = 51 and a step of 0.5, the first 50*5+1 = 251 values are kept.
            double[] results = new double[count * 10 + 40];
            A02Melt.Fitting(temps, intensities, count, controlParams, results, max_b, IsCy5RowDataAnalysis);
            result.Derivatives = results.Take((count - 1) * resultStep + 1).ToArray();

            if (IsDecreaseTemp)
                result.Derivatives = result.Derivatives.Reverse().ToArray();
            
            // Peaks are stored as (temperature, derivative) pairs, ending at the first value not
            // above double.Epsilon. An odd leftover value is dropped by the integer division.
            // Peaks are not reversed, because they carry their own temperatures.
            double[] peakData = results.Skip(count * 10).TakeWhile(x => x > double.Epsilon).ToArray();
            result.Peaks = new MeltPeakInfo[peakData.Length / 2];
            for (int i = 0; i < peakData.Length / 2; i++)
            {
                result.Peaks[i] = new MeltPeakInfo
                {
                    Temp = peakData[i * 2],
                    Derivative = peakData[i * 2 + 1],
                };
            }
        }

        #region 5D1 新方法
        /// <summary>
        /// For each i, points are weighted by exp(-(x[i]-x[j])^2 / (2k^2)), and b[i] is replaced by
        /// x[i] times the weighted least-squares slope of a line through the origin. The slope is
        /// sum(x*w*b) / sum(x^2*w).
        /// </summary>
        public static void my_loess_pre(int n, double[] x, double[] b, double k)
        {
            double[] t = new double[n];

            for (int i = 0; i < n; i++)
            {
                t[i] = x[i];
            }

            // t0 keeps the original values, so every point is computed from unsmoothed input even
            // after earlier b[i] entries are overwritten.
            double[] t0 = new double[n];
            for (int i = 0; i < n; i++)
            {
                t0[i] = b[i];
            }

            double[] w = new double[n * n];
            for (int i = 0; i < n * n; i++)
            {
                w[i] = 0;
            }


            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    double temp = x[i] - t[j];
                    // Only the diagonal slots of w are used, so w effectively holds one weight per
                    // j.
                    w[(n + 1) * j] = Math.Exp(Math.Pow(temp, 2) / (-2 * Math.Pow(k, 2)));
                }

                double z2 = 0;
                for (int j = 0; j < n; j++)
                {
                    z2 += t[j] * t[j] * w[(n + 1) * j];
                }

                double z1 = 0;
                for (int j = 0; j < n; j++)
                {
                    z1 += t[j] * w[(n + 1) * j] * t0[j];
                }

                z1 *= (1 / z2);
                b[i] = x[i] * z1;
            }
        }

        public void Execute(IMeltAnalyzedTarget target)
        {
            // Every well in the target is read from this one channel.
            byte channelIndex = target.ChannelIndex; //channelIndex

            double[] temps = target.MeltData.Select(x => x.Temp).ToArray();//温度
            string dyeName = target.Assay.DyeName.ToUpper();

            bool IsCy5RowDataAnalysis = false;

            double max_b = 0;
            foreach (var well in target.Wells)
            {
                double[] intensities = target.MeltData.Select(
                    x => x.Intensities[channelIndex][well.WellIndex]).ToArray();//荧光值

                // When raw-data analysis is set, raw intensities replace calibrated ones,
                // smoothing is skipped, and the calibrated values are restored for display after
                // the fit.
                if (IsCy5RowDataAnalysis)
                {
                    intensities = target.MeltData.Select(
                        x => x.RawIntensities[channelIndex][well.WellIndex]).ToArray();//原始荧光值
                }

                int resultTempStep = (int)Math.Round(Math.Abs(temps[1] - temps[0]) * 10);
                resultTempStep = resultTempStep < 1 ? 1 : resultTempStep;
                resultTempStep = resultTempStep >= 10 ? 10 : resultTempStep;

                //荧光曲线平滑处理
                if (!IsCy5RowDataAnalysis)
                {
                    // The pass count is 5 / step by integer division; steps of 0.1, 0.5 and 1.0
                    // give 5, 1 and 0 passes.
                    for (int i = 0; i < (5 / resultTempStep); i++)
                        CurveSmoothFitting.Fitting(intensities);
                }

                // Intensities keeps a copy of the smoothed curve that was fitted. Start and end
                // temperatures follow the original order, which may be falling.
                MeltWcResult result = new MeltWcResult(channelIndex, well.WellIndex)
                {
                    Intensities = intensities.ToArray(),
                    StartTemp = temps[0],
                    EndTemp = temps[temps.Length - 1],
                };

                if (target.Logger.IsDebugEnabled)
                {
                    target.Logger.Debug("WellIndex={0},ChannelIndex={1},temps={2}",
                        well.WellIndex, channelIndex, string.Join(",", temps));
                    target.Logger.Debug("WellIndex={0},ChannelIndex={1},intensities={2}",
                        well.WellIndex, channelIndex, string.Join(",", intensities));
                }
                // If no assay setting is found and null is passed, DoFitting falls back to
                // EmptyControlParams.
                DoFitting(temps, intensities, result, target.MeltSetting.AssaySettings.Find(target.Assay, target.ExperimentType), max_b, IsCy5RowDataAnalysis);

                if (IsCy5RowDataAnalysis) //使用原始荧光进行分析，更新校正荧光值用于显示
                {
                    result.Intensities = target.MeltData.Select(
                        x => x.Intensities[channelIndex][well.WellIndex]).ToArray();//校正荧光值
                }

                // MeltResult must already be set on the target;
                // MeltAnalysisAlgorithm.AnalyzeCurrentTarget sets it.
                target.MeltResult.WcResults.Add(result);
            }
        }
        #endregion
    }
}
