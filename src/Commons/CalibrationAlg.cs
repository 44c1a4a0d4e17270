/*
 * Corrects fluorescence readings in a fixed order: per-slot baseline removal, crosstalk
 * correction, fluorescence proportion correction, baseline restore, then passive reference
 * normalisation. When any correction ran, every value is finally passed through
 * IntensityHelper.GetValidIntensity. Calibrate works on DeepClone results of the readings chosen
 * by data type and returns them with per-channel IsCalibrated flags. CalibrateOnReceiveData
 * corrects one stage of exper.RawData in place and keeps the received values in RawIntensities,
 * which Calibrate puts back into its clones before correcting again. The per-channel, per-well
 * minima live in _baselines, so RemoveBaseline must run before AddBaseline on the same readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CalibrationAlg
    {
        /// <summary>
        /// Minimum intensity per [valid channel, well] over the readings last passed to
        /// RemoveBaseline. AddBaseline adds these same numbers back, so both calls must get the
        /// same readings and the same experiment.
        /// </summary>
        private double[,] _baselines;

        private static readonly ILogger log = LogManager.Default.GetLogger("Analyze");

        /// <summary>
        /// Finds, for each valid channel and well, the smallest intensity across all readings,
        /// stores it in _baselines and subtracts it from every reading, so the lowest reading of
        /// each slot becomes 0. Example: readings 120, 100, 150 for one slot give baseline 100 and
        /// leave 20, 0, 50. Min throws on an empty sequence; Calibrate returns before reaching this
        /// when it has no readings.
        /// </summary>
        private void RemoveBaseline(IEnumerable<RawFlrData> flrs,Experiment exper)
        {

            _baselines = new double[exper.GetValidChannelCount(),exper.GetWellCount()];
            for (int iChannel = 0; iChannel < exper.GetValidChannelCount(); iChannel++)
            {
                for (int iWell = 0; iWell < exper.GetWellCount(); iWell++)
                {
                    _baselines[iChannel, iWell] =flrs.Min(x => x.Intensities[iChannel][iWell]);
                }
            }

            // flrs is enumerated a second time here, so a lazy query must yield the same reading
            // objects again for the subtraction to land on them.
            foreach (var flr in flrs)
            {
                for (int iChannel = 0; iChannel < exper.GetValidChannelCount(); iChannel++)
                {
                    for (int iWell = 0; iWell < exper.GetWellCount(); iWell++)
                        flr.Intensities[iChannel][iWell] -= _baselines[iChannel, iWell];
                }
            }
        }

        /// <summary>
        /// Adds back the minima saved by the last RemoveBaseline, so the corrections between the
        /// two calls work on baseline-free signal while the result keeps its original offset.
        /// Example: a corrected 18 on a slot with baseline 100 ends as 118.
        /// </summary>
        private void AddBaseline(IEnumerable<RawFlrData> flrs, Experiment exper)
        {
            foreach (var flr in flrs)
            {
                for (int iChannel = 0; iChannel < exper.GetValidChannelCount(); iChannel++)
                {
                    for (int iWell = 0; iWell < exper.GetWellCount(); iWell++)
                        flr.Intensities[iChannel][iWell] += _baselines[iChannel,iWell];
                }
            }
        }

        /// <summary>
        /// Selects readings by data type, undoes any in-place correction from
        /// CalibrateOnReceiveData, runs the correction chain and returns the corrected readings. An
        /// empty selection comes back as an empty list with no correction and no flags set.
        /// </summary>
        public IEnumerable<RawFlrData> Calibrate(Experiment exper, CalibrationDataType dataType)
        {
            List<RawFlrData> flrs = null;
            // All takes every reading; any other type goes to GetCalibratedData, which returns
            // readings only for Quantify or Melt with a matching result present.
            if (dataType == CalibrationDataType.All)
            {
                flrs = GetCalibratedAllData(exper);
            }
            else
            {
                flrs = GetCalibratedData(exper, dataType);
            }
            //没有定量数据，校正结束
            if (flrs.Count == 0)
            {
                return flrs;
            }
            // Readings already corrected during the run are corrected from their received values.
            foreach (var flr in flrs.Where(x => x.RawIntensities != null))
                flr.Intensities = flr.RawIntensities.Select(x => x.DeepClone()).ToArray();

            // Set by each correction that runs; while false, the final GetValidIntensity pass is
            // skipped and values stay as restored.
            var isCalibrated = false;
            if (log.IsDebugEnabled)
            {
                // Debug dump before correction: for each well and each distinct dye used by its
                // assays, the rounded intensity of every reading on that dye's channel.
                // Dye.Channel is 1-based, hence Channel-1; First throws if an assay names a dye
                // missing from exper.Dyes.
                foreach (var well in exper.Plate.Wells)
                {
                    //孔中所有的探针使用的染料
                    var dyeNames =
                        (from task in well.Tasks
                            from assay in task.Assays
                            select assay.DyeName)
                            .Distinct();
                    foreach (var dyeName in dyeNames)
                    {
                        var dye = exper.Dyes.First(x => x.Name == dyeName);
                        log.Debug("Calibrate begin wellIndex={0},dyeName={1},intensities={2}", well.WellIndex, dyeName,
                            string.Join(",", flrs.Select(x => Math.Round(x.Intensities[dye.Channel-1][well.WellIndex]))));
                    }
                }
            }

            // Crosstalk and proportion corrections share one baseline removal and restore, with
            // crosstalk first. With neither enabled the baseline step is skipped and _baselines
            // keeps whatever an earlier call left.
            if (exper.Calibration.FlrProportionEnabled || exper.Calibration.CrosstalkEnabled)
            {
                
                RemoveBaseline(flrs, exper);

                if (exper.Calibration.CrosstalkEnabled)
                {
                    var crosstalkAlg = new CrosstalkCaliAlg();
                    crosstalkAlg.Calibrate(flrs, exper);
                    isCalibrated = true;
                }

                if (exper.Calibration.FlrProportionEnabled)
                {
                    FlrProportionCaliAlg flrProportionAlg = new FlrProportionCaliAlg();
                    flrProportionAlg.Calibrate(flrs, exper);
                    isCalibrated = true;
                }

                AddBaseline(flrs, exper);
            }

            // Runs after the baseline is restored, so it works on full intensities; a null or
            // empty dye name skips it.
            if (!string.IsNullOrEmpty(exper.Calibration.PassiveReferenceDyeName)) //只有当需要进行钝化参比染料校正时才进行
            {
                //此计算要在荧光强度的SPEED计算之前，他所需要的是校准后的荧光强度
                //添加钝化参比染料的正则化
                PassiveReferenceCaliAlg passiveReferenceCaliAlg = new PassiveReferenceCaliAlg();
                passiveReferenceCaliAlg.Calibrate(flrs, exper);
                isCalibrated = true;
            }

            foreach (var flr in flrs)
            {
                // Each call replaces the flags with eight false values, one per channel index, so
                // readings left uncorrected carry all-false flags, and a valid channel index of 8
                // or more would throw when flagged below.
                flr.IsCalibrated = new bool[8];
            }

            //校正完数据后，理论上荧光强度是为负值的。这个用在曲线显示可能合适，但是定量计算和定性GAP确实要小于0的强度
            //另外计算是带入整个计算结果，定量可能会用到计算后的荧光强度
            if (isCalibrated)
            {
                foreach (var flr in flrs)
                {
                    //由于后续还需要用到校准后的荧光强度（这里的校准可以理解为如过滤溶液校准、钝化参比染料校准等），所以不进行
                    //强制赋值为0的动作，而是在返回最终需要的校准后的荧光强度时进行
                    for (int iChannel = 0; iChannel < exper.GetValidChannelCount(); iChannel++)
                    {
                        for (int iWell = 0; iWell < exper.GetWellCount(); iWell++)
                        {
                            // A value below 1 marks its whole channel for this reading and is
                            // tested before GetValidIntensity replaces it. Example: -3.2 in
                            // channel 1 of any well sets IsCalibrated[1].
                            if (flr.Intensities[iChannel][iWell] < 1)
                                flr.IsCalibrated[iChannel] = true;
                            flr.Intensities[iChannel][iWell] = IntensityHelper.GetValidIntensity(flr.Intensities[iChannel][iWell]);
                        }
                    }

                }
            }

            // Same dump after correction, for comparing with the one before.
            if (log.IsDebugEnabled)
            {
                foreach (var well in exper.Plate.Wells)
                {
                    //孔中所有的探针使用的染料
                    var dyeNames =
                        (from task in well.Tasks
                         from assay in task.Assays
                         select assay.DyeName)
                            .Distinct();
                    foreach (var dyeName in dyeNames)
                    {
                        var dye = exper.Dyes.First(x => x.Name == dyeName);
                        log.Debug("Calibrate end wellIndex={0},dyeName={1},intensities={2}", well.WellIndex, dyeName,
                            string.Join(",", flrs.Select(x => Math.Round(x.Intensities[dye.Channel-1][well.WellIndex]))));
                    }
                }
            }

            return flrs;
        }

        /// <summary>
        /// Quantify takes every stage listed in the CT setting's UsedStages, Melt takes the single
        /// melt stage. Any other type, or a missing result, gives an empty list.
        /// </summary>
        private static List<RawFlrData> GetCalibratedData(Experiment exper, CalibrationDataType dataType)
        {
            var calibratedDatas = new List<RawFlrData>();
            if (dataType == CalibrationDataType.Quantify && exper.HasQuanResult())
            {
                int[] usedStages = exper.Analysis.Setting.CtSetting.UsedStages;//由于可以同时选择相对和绝对定量，所以合并为一个数据集进行校正
                calibratedDatas.AddRange(exper.RawData.Where(x => usedStages.Contains(x.StageIndex)).Select(x => x.DeepClone()));
            }
            if (dataType == CalibrationDataType.Melt && exper.HasMeltResult())
            {
                int meltStageIndex = exper.Analysis.Setting.MeltSetting.UsedStageIndex;
                calibratedDatas.AddRange(exper.RawData.Where(x => x.StageIndex == meltStageIndex).Select(x => x.DeepClone()));
            }

            return calibratedDatas;
        }

        /// <summary>
        /// Takes every reading of the experiment, whatever its stage.
        /// </summary>
        private static List<RawFlrData> GetCalibratedAllData(Experiment exper)
        {
            var calibratedDatas = new List<RawFlrData>();
            calibratedDatas.AddRange(exper.RawData.Select(x => x.DeepClone()));

            return calibratedDatas;
        }

        /// <summary>
        /// Unlike Calibrate, this corrects exper.RawData in place for the received stage and sets
        /// no IsCalibrated flags. The query is lazy, so each pass below enumerates the stage's
        /// readings again, and the changes land on the same objects. Each call starts again from
        /// the readings as received, kept in RawIntensities the first time a reading is seen.
        /// </summary>
        public void CalibrateOnReceiveData(Experiment exper, FluorescenceInfo info)
        {
            var flrs = exper.RawData.Where(x => x.StageIndex == info.Stage);
            foreach (var flr in flrs)
            {
                if (flr.RawIntensities == null)
                    flr.RawIntensities = flr.Intensities.Select(x => x.DeepClone()).ToArray();
                flr.Intensities = flr.RawIntensities.Select(x => x.DeepClone()).ToArray();
            }

            var isCalibrated = false;
            if (log.IsDebugEnabled)
            {
                foreach (var well in exper.Plate.Wells)
                {
                    //孔中所有的探针使用的染料
                    var dyeNames =
                        (from task in well.Tasks
                            from assay in task.Assays
                            select assay.DyeName)
                            .Distinct();
                    foreach (var dyeName in dyeNames)
                    {
                        var dye = exper.Dyes.First(x => x.Name == dyeName);
                        log.Debug("Calibrate begin wellIndex={0},dyeName={1},intensities={2}", well.WellIndex, dyeName,
                            string.Join(",", flrs.Select(x => Math.Round(x.Intensities[dye.Channel -1 ][well.WellIndex]))));
                    }
                }
            }
            // Same correction chain and order as in Calibrate, applied to this stage's readings.
            if (exper.Calibration.FlrProportionEnabled || exper.Calibration.CrosstalkEnabled)
            {

                RemoveBaseline(flrs, exper);

                if (exper.Calibration.CrosstalkEnabled)
                {
                    var crosstalkAlg = new CrosstalkCaliAlg();
                    crosstalkAlg.Calibrate(flrs, exper);
                    isCalibrated = true;
                }

                if (exper.Calibration.FlrProportionEnabled)
                {
                    FlrProportionCaliAlg flrProportionAlg = new FlrProportionCaliAlg();
                    flrProportionAlg.Calibrate(flrs, exper);
                    isCalibrated = true;
                }

                AddBaseline(flrs, exper);
            }

            if (!string.IsNullOrEmpty(exper.Calibration.PassiveReferenceDyeName)) //只有当需要进行钝化参比染料校正时才进行
            {
                //此计算要在荧光强度的SPEED计算之前，他所需要的是校准后的荧光强度
                //添加钝化参比染料的正则化
                PassiveReferenceCaliAlg passiveReferenceCaliAlg = new PassiveReferenceCaliAlg();
                passiveReferenceCaliAlg.Calibrate(flrs, exper);
                isCalibrated = true;
            }

            //校正完数据后，理论上荧光强度是为负值的。这个用在曲线显示可能合适，但是定量计算和定性GAP确实要小于0的强度
            //另外计算是带入整个计算结果，定量可能会用到计算后的荧光强度
            if (isCalibrated)
            {
                foreach (var flr in flrs)
                {
                    //由于后续还需要用到校准后的荧光强度（这里的校准可以理解为如过滤溶液校准、钝化参比染料校准等），所以不进行
                    //强制赋值为0的动作，而是在返回最终需要的校准后的荧光强度时进行
                    for (int iChannel = 0; iChannel < exper.GetValidChannelCount(); iChannel++)
                    {
                        for (int iWell = 0; iWell < exper.GetWellCount(); iWell++)
                            flr.Intensities[iChannel][iWell] = IntensityHelper.GetValidIntensity(flr.Intensities[iChannel][iWell]);
                    }

                }
            }

            if (log.IsDebugEnabled)
            {
                foreach (var well in exper.Plate.Wells)
                {
                    //孔中所有的探针使用的染料
                    var dyeNames =
                        (from task in well.Tasks
                         from assay in task.Assays
                         select assay.DyeName)
                            .Distinct();
                    foreach (var dyeName in dyeNames)
                    {
                        var dye = exper.Dyes.First(x => x.Name == dyeName);
                        log.Debug("Calibrate end wellIndex={0},dyeName={1},intensities={2}", well.WellIndex, dyeName,
                            string.Join(",", flrs.Select(x => Math.Round(x.Intensities[dye.Channel-1][well.WellIndex]))));
                    }
                }
            }
        }
    }
}
