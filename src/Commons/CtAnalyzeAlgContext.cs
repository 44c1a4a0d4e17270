/*
 * Holds the state of one Ct analysis run over an experiment, one assay target at a time.
 * CalibrateFlrData produces calibrated quantification data for the experiment. SetCurrentTarget
 * then builds a fresh target for an assay. It collects that assay's plate wells, adds any imported
 * standard-curve wells, and pulls per-well intensity series from the calibrated data. It also
 * points the target at the context's single S-curve result dictionary. Algorithms such as
 * BestThresholdCaliArg fill in the targets through ICtAnalyzedTarget. AcceptAnalyzedResult then
 * clears the experiment's Ct settings, intensities and Ct results, and writes back every target
 * kept in the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CtAnalyzeAlgorithmContext : ICtAnalyzeAlgorithmContext
    {
        private ILogger _logger = LogManager.Default.GetLogger("Analyze");

        private readonly List<CtAnalyzedTarget> _analyzedTargets;

        private CtAnalyzedTarget _currentTarget;

        /// <summary>
        /// One dictionary shared by reference with each current target; SetCurrentTarget clears it,
        /// so fits from a previous target are lost when the next one is chosen.
        /// </summary>
        private readonly Dictionary<AnalyzedWell, Alg01.SCurveFittingResult> _sCurveResults = new Dictionary<AnalyzedWell, Alg01.SCurveFittingResult>();
        private IEnumerable<RawFlrData> _calibratedData;

        public CtAnalyzeAlgorithmContext(Experiment exper)
        {
            Exper = exper;
            _analyzedTargets = new List<CtAnalyzedTarget>();
        }

        public ILogger Logger
        {
            get { return _logger; }
        }

        public IEnumerable<CtAnalyzedTarget> GetAllAnalyzedTargets()
        {
            return _analyzedTargets;
        }

        public Experiment Exper { get; private set; }

        public string DetectorName
        {
            get { return CurrentTarget != null ? CurrentTarget.Assay.Detector.Name : null; }
        }

        public ICtAnalyzedTarget CurrentTarget
        {
            get { return _currentTarget; }
        }

        public Dictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults
        {
            get { return _sCurveResults; }
        }

        public Calibration Calibration
        {
            get { return Exper.Calibration;  }
        }

        /// <summary>
        /// Returns one value per calibrated record for the given channel and well; this needs
        /// CalibrateFlrData to have run first.
        /// </summary>
        public double[] GetCalibratedIntensities(int channelIndex, int wellIndex)
        {
            return _calibratedData.Select(x => x.Intensities[channelIndex][wellIndex])
                .ToArray();
        }

        /// <summary>
        /// First throws when no target exists for the assay.
        /// </summary>
        public ICtAnalyzedTarget GetAnalyzedTarget(Assay assay)
        {
            return _analyzedTargets.First(x => x.Assay == assay);
        }

        /// <summary>
        /// Always recalibrates quantification data from the experiment; the flag is not read.
        /// </summary>
        public void CalibrateFlrData(bool notCalibrateIfHasCalibrated = false)
        {
            var alg = new CalibrationAlg();
            _calibratedData = alg.Calibrate(Exper, CalibrationDataType.Quantify);   
        }

        /// <summary>
        /// Any earlier target for the same assay is replaced rather than updated, so results are
        /// never duplicated per assay.
        /// </summary>
        public void SetCurrentTarget(Assay assay)
        {
            var target = _analyzedTargets.FirstOrDefault(x => x.Assay == assay);
            if (target != null)
                _analyzedTargets.Remove(target);

            _currentTarget = new CtAnalyzedTarget(assay, Exper.Analysis.Setting.CtSetting.AlgorithmName,
                Exper.Analysis.Setting.StdCurveSetting);
            _analyzedTargets.Add(_currentTarget);

            // Reads _calibratedData when the experiment has a quantification result, so
            // CalibrateFlrData must come first.
            PrepareTargetAnalysisData();

            _sCurveResults.Clear();
            _currentTarget.Logger = Logger;
            _currentTarget.SCurveResults = SCurveResults;
        }

        /// <summary>
        /// Clears the experiment's stored settings, intensities and Ct results first, so that only
        /// the targets held here remain after writing back.
        /// </summary>
        public void AcceptAnalyzedResult()
        {
            Exper.Analysis.Setting.CtSetting.AssaySettings.Clear();
            Exper.Analysis.CtData.Intensities.Clear();
            Exper.Analysis.Result.ClearCtResult();

            foreach (var t in _analyzedTargets)
                AcceptAnalyzedResult(t);
            
        }

        //for calculating Ct and standard curve.
        private void PrepareTargetAnalysisData()
        {
            Assay assay = CurrentTarget.Assay;
            byte channelIndex = CurrentTarget.ChannelIndex;

            var wells = Exper.Plate.Wells.Where(
                well => well.Tasks.Any(task => task.Assays.Any(x => x == assay)));

            foreach (Well well in wells)
                CurrentTarget.Wells.Add(new AnalyzedWell(well, assay));

            // Deep-cloning the assay's Ct setting lets algorithms change the target's copy while
            // the experiment keeps its setting until AcceptAnalyzedResult.
            if (Exper.HasQuanResult())
            {
                CtAssayAnalysisSetting setting =
                   Exper.Analysis.Setting.CtSetting.AssaySettings.Find(assay, Exper.Properties.ExperimentType);
                CurrentTarget.CtSetting = setting.DeepClone();

                foreach (AnalyzedWell well in CurrentTarget.Wells)
                {
                    CurrentTarget.QuanIntensities.Add(well.WellIndex,
                      _calibratedData.Select(x => x.Intensities[channelIndex][well.WellIndex])
                        .ToArray());
                }
            }

            // Imported standard curves become extra wells numbered after the plate's last well.
            // Each gets a fixed manual baseline and its own stored intensities.
            if (Exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting)
            {
                int nWellCount = Exper.GetWellCount();
                var importedSetting = Exper.Analysis.Setting.StdCurveSetting.ImportedSetting;
                var usedAssay = importedSetting.UsedAssays.Find(DetectorName, channelIndex);
                if (usedAssay != null && usedAssay.ImportedAssayId >= 0)
                {
                    var importedAssay = Exper.Analysis.Setting.StdCurveSetting.ImportedSetting.GetImportedAssay(usedAssay);
                    foreach (var curve in importedAssay.Curves)
                    {
                        var uiWell = new AnalyzedWell(
                            (Int16)(nWellCount + importedSetting.GetExWellIndex(usedAssay, curve)), AssayTaskType.Standard,
                            curve.Concentration);
                        CurrentTarget.Wells.Add(uiWell);

                        CurrentTarget.CtSetting.WellSettings.Add(new WellBaselineSetting()
                        {
                            WellIndex = uiWell.WellIndex,
                            UseDetectorSetting = false,
                            AutomaticBaseline = false,
                            BaselineStart = curve.BaselineStart,
                            BaselineEnd = curve.BaselineEnd,
                        });

                        CurrentTarget.QuanIntensities.Add(uiWell.WellIndex,
                            curve.Intensities.Select(x => x).ToArray());
                    }
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("PrepareTargetAnalysisData DetectorName={0}", CurrentTarget.Assay.Detector.Name);

                foreach (var item in CurrentTarget.QuanIntensities)
                    Logger.Debug("WellIndex={0},Intensities={1}", item.Key, string.Join(",", item.Value));
            }
        }

        /// <summary>
        /// Writes one target back into the experiment. Wells numbered at or above the plate well
        /// count are imported wells.
        /// </summary>
        private void AcceptAnalyzedResult(CtAnalyzedTarget target)
        {
            Experiment exper = Exper;
            string detectorName = target.Assay.Detector.Name;
            Detector det = exper.Detectors.Where(x => x.Name == detectorName)
                .First();

            int plateWellCount = exper.GetWellCount();
            int channelIndex = target.ChannelIndex;
            AnalysisResult result = exper.Analysis.Result;

            if (exper.HasQuanResult())
            {
                foreach (var uiWell in target.Wells)
                {
                    var ctWcResult = new CtWcResult()
                    {
                        WellIndex = uiWell.WellIndex,
                        ChannelIndex = target.ChannelIndex,
                        FittedCurve = uiWell.FittedCurve,
                        Ct = uiWell.Ct,
                        Concentration = uiWell.Concentration,
                    };

                    // Plate wells go to WcResults and imported wells to ExWcResults.
                    if (ctWcResult.WellIndex < plateWellCount)
                        result.WcResults.Add(ctWcResult);
                    else
                    {
                        result.ExWcResults.Add(ctWcResult);
                    }
                }

                foreach (int id in target.QuanIntensities.Keys)
                {
                    exper.Analysis.CtData.SetIntensities(channelIndex, id, target.QuanIntensities[id]);                    
                }

                // Imported wells' baseline settings are removed before saving, so the stored assay
                // setting only describes plate wells. ToArray is needed because the collection is
                // changed inside the loop.
                foreach (var setting in target.CtSetting.WellSettings
                    .Where(x => x.WellIndex >= plateWellCount)
                    .ToArray())
                {
                    target.CtSetting.WellSettings.Remove(setting);
                }

                exper.Analysis.Setting.CtSetting.AssaySettings.Add(target.CtSetting);
                // Gene scanning experiments store no standard curve result.
                if (exper.Properties.ExperimentType != ExperimentType.GeneScanning)
                {
                    exper.Analysis.Result.StandardResults.Add(target.StdCurveResult);
                }

                CtScResultHelper.Calculate(exper, target.Assay);
            }
        }
    }

    /// <summary>
    /// Per-assay working data that the algorithms read and fill in: the wells, their intensity
    /// series keyed by well index, the cloned Ct setting, and the standard curve result.
    /// </summary>
    public class CtAnalyzedTarget : ICtAnalyzedTarget
    {
        public CtAnalyzedTarget(Assay assay, string algorithmName, StandardCurveSetting stdCurveSetting)
        {
            Assay = assay;
            AlgorithmName = algorithmName;

            QuanIntensities = new Dictionary<int, double[]>();
            Wells = new System.Collections.ObjectModel.Collection<AnalyzedWell>();
            StdCurveResult = new StandardCurveResult(assay);
            StdCurveSetting = stdCurveSetting;
        }

        public ILogger Logger { get; set; }

        public Dictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults { get; set; }

        public string AlgorithmName { get; private set; }

        public Assay Assay
        {
            get;
            private set;
        }

        public Detector Detector
        {
            get { return Assay == null ? null : Assay.Detector; }
        }

        /// <summary>
        /// Reads through Assay, so it throws if Assay is null, unlike Detector.
        /// </summary>
        public byte ChannelIndex
        {
            get { return Assay.ChannelIndex; }
        }

        public System.Collections.ObjectModel.Collection<AnalyzedWell> Wells
        {
            get;
            private set;
        }

        public CtAssayAnalysisSetting CtSetting { get; set; }

        public Dictionary<int, double[]> QuanIntensities { get; private set; }

        public StandardCurveResult StdCurveResult
        {
            get;
            private set;
        }

        public StandardCurveSetting StdCurveSetting
        {
            get;
            private set;
        }
    }
}
