using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.Algorithms.Melt
{
    /// <summary>
    /// Melt peak analysis in two passes: set a per-assay peak threshold, then count the peaks of
    /// each well that rise above it.
    /// </summary>
    class MeltPeakCountAlgorithm
    {
        /// <summary>
        /// 计算自动单个峰的阈值
        /// </summary>
        /// <param name="exper"></param>
        public void CalculateAutoPeakThreshold(Experiment exper)
        {
            foreach (var assayResult in exper.Analysis.Result.MeltResult.AssayResults)
            {
                // The setting is matched on both detector name and channel index, so a setting for
                // another channel is never applied.
                var setting = exper.Analysis.Setting.MeltSetting.AssaySettings.FirstOrDefault(x => x.DetectorName == assayResult.DetectorName && x.ChannelIndex == assayResult.ChannelIndex);
                if (setting != null && setting.Used && setting.MinTm > 0)
                {
                    // A used setting with a positive MinTm overrides the automatic threshold, and
                    // that value is taken as the threshold itself.
                    assayResult.PeakThreshold = setting.MinTm;
                }
                else
                {
                    MeltPeakInfo[] peaks = assayResult.WcResults.Where(x => x.Peaks != null && x.Peaks.Length > 0).Select(x => x.Peaks[0]).ToArray();
                    if (peaks.Length > 0)
                    {
                        double maxPeakValue = peaks.Max(x => x.Derivative);
                        // Auto threshold is 40% of the tallest first peak across wells, e.g. a
                        // maximum derivative of 2.5 gives 1.0.
                        assayResult.PeakThreshold = maxPeakValue * 0.4;
                    }
                    else
                    {
                        // With no peaks in any well the threshold is zero, so every peak with a
                        // positive derivative counts.
                        assayResult.PeakThreshold = 0;
                    }
                }
            }
        }

        /// <summary>
        /// 计算全部峰的个数信息
        /// </summary>
        /// <param name="exper"></param>
        public void Execute(Experiment exper)
        {
            foreach (var assayResult in exper.Analysis.Result.MeltResult.AssayResults)
            {
                foreach (var wcResult in assayResult.WcResults)
                {
                    // TakeWhile stops at the first peak below the threshold, so this counts only
                    // the leading run; it relies on Peaks being ordered by height. A well without
                    // peak data has none.
                    wcResult.ValidPeakCount = (byte)(wcResult.Peaks == null ? 0 : wcResult.Peaks.TakeWhile(x => (x.Derivative > assayResult.PeakThreshold)).Count());
                }
            }
        }

    }
}
