/*
 * Subtracts fluorescence that leaks from one dye's channel into another's, in place, on every
 * cycle reading, one well at a time. Before any change it takes deep copies of all readings, so
 * each subtraction reads a source dye's untouched intensity even after that channel has itself
 * been corrected. For each well with tasks it collects the well's assay dyes, adding the passive
 * reference dye when no assay dye uses its channel. It then subtracts each source dye's estimated
 * leak from every other dye channel in that well. Per-dye crosstalk info is built on demand and
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// 基座校准-串扰校准算法
    /// </summary>
    public class CrosstalkCaliAlg
    {
        private static ILogger log = LogManager.Default.GetLogger("Analyze");
        Experiment exper;
        /// <summary>
        /// Cache of crosstalk info keyed by dye name. It is recreated at the start of each
        /// calibration, so GetDyeCrosstalkInfo only works after _Calibrate has set it and exper.
        /// </summary>
        Dictionary<string, DyeCrosstalkInfo> _crosstalkDyes;
        CrosstalkGains _crosstalkGains;

        /// <summary>
        /// Returns the cached info for the dye or builds and stores it. The gain table is built
        /// once per instance from the first experiment seen and is not reset between calibrations.
        /// </summary>
        private DyeCrosstalkInfo GetDyeCrosstalkInfo(DyeCoe dyeCoe)
        {
            if (_crosstalkGains == null) _crosstalkGains = new CrosstalkGains(exper.Calibration.Crosstalk.Gains);

            DyeCrosstalkInfo result = null;
            _crosstalkDyes.TryGetValue(dyeCoe.DyeName, out result);
            if (result == null)
            {
                // Channels are numbered from 1, while intensity arrays are indexed from 0, so
                // channel 2 maps to index 1.
                var index = exper.Dyes.GetChannelByDye(dyeCoe.DyeName) - 1;
                result = new DyeCrosstalkInfo(dyeCoe, index, _crosstalkGains, exper.GainSetting);
                _crosstalkDyes.Add(dyeCoe.DyeName, result);
            }

            return result;
        }

        public void Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper)
        {
            _Calibrate(flrs, exper);
        }

        public void _Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper)
        {
            _crosstalkDyes = new Dictionary<string, DyeCrosstalkInfo>();
            this.exper = exper;
            var caliCrosstalk = exper.Calibration.Crosstalk;
            // The snapshot keeps source readings unchanged while the live readings are reduced.
            // Without it, a channel already corrected as a destination would later act as a source
            // and leak a value that had already been reduced.
            var oldFlrs = flrs.Select(x => x.DeepClone()).ToArray();
            Dye passiveReferenceDye = null;
            // First throws if the configured reference dye name is not among the experiment's
            // dyes.
            if (!string.IsNullOrEmpty(exper.Calibration.PassiveReferenceDyeName))//校准时的dye
                passiveReferenceDye = exper.Dyes.First(x => (x.Name == exper.Calibration.PassiveReferenceDyeName));

            foreach (var well in exper.Plate.Wells)
            {
                if (well.Tasks.Count == 0)
                    continue;
                var wellDyes = well.Tasks.SelectMany(task => task.Assays.Select(assay => assay.Dye)).ToList();
                // This makes the reference dye both a source and a destination of correction in
                // this well.
                if (passiveReferenceDye != null && !wellDyes.Any(x => x.Channel == passiveReferenceDye.Channel))
                    wellDyes.Add(passiveReferenceDye);
                _Calibrate(well.WellIndex, wellDyes, oldFlrs, flrs);
            }
        }

        private void _Calibrate(int wellIndex, IEnumerable<Dye> dyes, RawFlrData[] oldFlrs, IEnumerable<RawFlrData> newFlrs)
        {
            // Every dye in the well is a destination, including dyes that have no coefficient
            // entry and so never act as a source.
            var destChannelIndexList = dyes.Select(x => x.Channel - 1).ToArray();
            foreach (Dye srcDye in dyes)
            {
                var dyeCoe = exper.Calibration.Crosstalk.DyeCoes.FirstOrDefault(x => x.DyeName == srcDye.Name);
                if (dyeCoe == null)
                    continue;
                var srcGain = exper.Calibration.Gain.Gains[srcDye.Channel - 1];
                DyeCrosstalkInfo crosstalkInfo = GetDyeCrosstalkInfo(dyeCoe);
                foreach (var destChannelIndex in destChannelIndexList)
                {                 
                    // With the flag at 0, the pair of zero-based channels 1 and 2 is skipped in
                    // both directions.
                    if (exper.GainSetting.CrosstalkFlag == 0)//检测FAM不扣HEX,检测HEX不扣FAM的串扰
                    {
                        var key = srcDye.Channel - 1;
                        if ((key == 1 && destChannelIndex == 2)
                            || (key == 2 && destChannelIndex == 1))
                        {
                            continue;
                        }
                    }
                    // A dye is never subtracted from its own channel.
                    if (destChannelIndex == srcDye.Channel - 1)
                    {
                        continue;
                    }
                    #region 串扰扣除
                    // The log strings are only built when debug logging is on, because joining
                    // every cycle's value costs time per channel and well.
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("remove crosstalk wellIndex={0},channelIndex={1},crosstalkDye={2}", wellIndex, destChannelIndex, crosstalkInfo.SrcCoe.DyeName);
                        log.Debug("修正前:{0}", string.Join(",", newFlrs.Select(x => Math.Round(x.Intensities[destChannelIndex][wellIndex], 1).ToString()).ToArray()));
                    }

                    var destGain = exper.Calibration.Gain.Gains[destChannelIndex];

                    // cycleIndex pairs each live reading with its snapshot by position. This
                    // relies on flrs yielding the same readings in the same order as when the
                    // snapshot was taken.
                    int cycleIndex = 0;
                    foreach (var currentFlr in newFlrs)
                    {
                        var oldFlr = oldFlrs[cycleIndex];
                        var srcRawIntensity = oldFlr.Intensities[srcDye.Channel - 1][wellIndex];//原始荧光值

                        

                        //动态系统的荧光值倍增
                        var zoom = crosstalkInfo.Gains.GetGainZoom(srcDye.Channel - 1, destGain, srcGain, exper.GainSetting);
                        // The source's original intensity is scaled by a factor derived from the
                        // source and destination gains before the leak is estimated.
                        var gainSrcRawIntensity = srcRawIntensity * zoom;

                        // The leak amount depends on the destination channel, its gain and this
                        // reading's temperature.
                        var crosstalkIntensity = crosstalkInfo.GetCrosstalkIntensity(gainSrcRawIntensity, destChannelIndex, destGain, currentFlr.Temp);
                        currentFlr.Intensities[destChannelIndex][wellIndex] -= crosstalkIntensity;
                        // The result is floored at 0.01, so a reading of 5.0 minus a leak of 7.2
                        // becomes 0.01 rather than -2.2.
                        if (currentFlr.Intensities[destChannelIndex][wellIndex] < 0.01) currentFlr.Intensities[destChannelIndex][wellIndex] = 0.01;
                        cycleIndex++;
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("修正后:{0}", string.Join(",", newFlrs.Select(x => Math.Round(x.Intensities[destChannelIndex][wellIndex], 1).ToString()).ToArray()));
                    }
                    #endregion
                }
            }
        }
    }
}
