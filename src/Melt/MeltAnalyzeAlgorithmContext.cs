/*
 * Holds the state of one melt analysis run. It keeps the calibrated melt data, the current target,
 * and one MeltAnalyzedTarget per assay. CalibrateFlrData must run before SetCurrentTarget, because
 * preparing a target copies the calibrated data and finds the wells that use the assay.
 * AcceptAnalyzedResult then replaces the experiment's melt result with the results of all
 * collected targets.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Melt
{
    public class MeltAnalyzeAlgorithmContext : IMeltAnalyzeAlgorithmContext
    {
        /// <summary>
        /// 正在处理的所有靶标
        /// </summary>
        private readonly List<MeltAnalyzedTarget> _analyzedTargets;

        /// <summary>
        /// 正在处理的靶标
        /// </summary>
        private MeltAnalyzedTarget _currentTarget;

        /// <summary>
        /// 已校准的融解荧光数据
        /// </summary>
        private IEnumerable<RawFlrData> _calibratedData;

        /// <summary>
        /// 分析过程记录器
        /// </summary>
        public ILogger Logger
        {
            get { return this._logger; }
        }

        /// <summary>
        /// 当前实验
        /// </summary>
        public Experiment Experiment
        {
            get;
            private set;
        }

        /// <summary>
        /// 当前的检测通道名称
        /// </summary>
        public string DetectorName
        {
            get
            {
                // Null until SetCurrentTarget has been called.
                if (this.CurrentTarget != null)
                    return this.CurrentTarget.Assay.Detector.Name;
                else
                    return null;
            }
        }

        /// <summary>
        /// 当前目标
        /// </summary>
        public IMeltAnalyzedTarget CurrentTarget
        {
            get { return this._currentTarget; }
        }

        public MeltAnalyzeAlgorithmContext(Experiment exper)
        {
            this.Experiment = exper;
            this._analyzedTargets = new List<MeltAnalyzedTarget>();
        }

        /// <summary>
        /// 对融解荧光数据进行校准
        /// </summary>
        public void CalibrateFlrData(bool notCalibrateIfHasCalibrated = false)
        {
            CalibrationAlg calibrationAlg = new CalibrationAlg();
            // Each call recalibrates and replaces the cached data; targets that were already
            // prepared keep their earlier copy.
            this._calibratedData = calibrationAlg.Calibrate(Experiment, CalibrationDataType.Melt);
        }

        /// <summary>
        /// 指定要处理的融解靶标
        /// </summary>
        public void SetCurrentTarget(Assay assay)
        {
            //查找冲突的缓存数据并移除
            MeltAnalyzedTarget conflictTarget = this._analyzedTargets
                .Where(x => x.Assay == assay)
                .FirstOrDefault();
            // Only one target is kept per assay; setting an assay again discards the earlier
            // target and its result.
            if (conflictTarget != null)
                this._analyzedTargets.Remove(conflictTarget);
            
            //创建当前数据结果
            this._currentTarget = new MeltAnalyzedTarget(assay, Experiment.Properties.ExperimentType);
            // All targets share the context's logger.
            this._currentTarget.Logger = Logger;
           
            this._analyzedTargets.Add(this._currentTarget);

            //回填当前数据及分析状态
            PrepareTargetAnalysisData();
        }

        /// <summary>
        /// 接受分析后的结果
        /// </summary>
        public void AcceptAnalyzedResult()
        {
            // Clearing first leaves exactly the collected targets' results, in the order the
            // targets were set; targets without a result are skipped.
            this.Experiment.Analysis.Result.MeltResult.Clear();
            foreach (var t in this._analyzedTargets)
                AcceptAnalyzedResult(t);
        }

        #region private

        /// <summary>
        /// 为当前的目标准备分析数据
        /// </summary>
        private void PrepareTargetAnalysisData()
        {
            //复制目标、相关孔
            Assay assay = CurrentTarget.Assay;
            // A well belongs to the target if any of its tasks references this assay.
            IEnumerable<Well> wells = Experiment.Plate.Wells
                .Where(well => well.Tasks.Any(task => task.Assays.Any(x => x == assay)));
            foreach (var well in wells)
                CurrentTarget.Wells.Add(new AnalyzedWell(well, assay));

            //复制融解相关数据
            CurrentTarget.MeltSetting = Experiment.Analysis.Setting.MeltSetting;

            // Each target gets its own array, but it refers to the same RawFlrData objects.
            CurrentTarget.MeltData = _calibratedData.ToArray();
        }

        /// <summary>
        /// 接受指定目标的分析后的结果
        /// </summary>
        private void AcceptAnalyzedResult(IMeltAnalyzedTarget target)
        {
            if (target.MeltResult != null)
                this.Experiment.Analysis.Result.MeltResult.AssayResults.Add(target.MeltResult);
        }
        #endregion

        #region ILoggable成员

        /// <summary>
        /// A field initializer, so it is set before the constructor runs and Logger is never read
        /// before it exists.
        /// </summary>
        private ILogger _logger = LogManager.Default.GetLogger("Analyze");

       
        public IMeltAnalyzedTarget GetAnalyzedTarget(Models.Assay assay)
        {
            // First() throws if the assay was never set as a target.
            return this._analyzedTargets.First(x => x.Assay == assay);
        }

        #endregion
    }
}
