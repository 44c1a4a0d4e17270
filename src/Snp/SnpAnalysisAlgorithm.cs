/*
 * Runs SNP calling for each used detector of an experiment. Each detector gets a target that
 * SnpAnalysisDetectorAlg classifies. The experiment's stored SNP well results are then replaced by
 * the new ones, with manual calls carried over where a detector's setting asks for it.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Snp {
    public class SnpAnalysisAlgorithm : IAnalysisAlgorithm {

        /// <summary>
        /// Unless this is CycleChanged, each fluorescence setting is moved to the last cycle before
        /// analysis.
        /// </summary>
        public SnpAnalysisReason AnalysisReason { get; set; }

        public SnpAnalysisAlgorithm() {
            AnalysisReason = SnpAnalysisReason.None;
        }

        public void Execute(Experiment exper)
        {

            var detectorAlg = new SnpAnalysisDetectorAlg();
            var targets = new List<SnpAnalysisTarget>();
            var detectors = exper.Plate.GetUsedDetectors();
            foreach (var detector in detectors) {
                var setting = exper.Analysis.Setting.SnpSetting.FindSetting(detector.Name);

                if (setting.DataKind == SnpAnalysisDataKind.Fluorescence) {
                    if (AnalysisReason != SnpAnalysisReason.CycleChanged) {
                        //设置最后一次荧光
                        setting.CycleIndex = exper.Analysis.CtData.GetCycleCount() - 1;
                    }
                }

                // The target's constructor reads CycleIndex from the setting found for this
                // detector, so the cycle must be set before this line.
                var target = new SnpAnalysisTarget(exper, detector);
                detectorAlg.Execute(target, exper);
                targets.Add(target);
            }

            AcceptResult(exper, targets);
        }

        /// <summary>
        /// Manual calls are read from the stored results, so they must be copied before dest is
        /// cleared.
        /// </summary>
        private void AcceptResult(Experiment exper, IEnumerable<SnpAnalysisTarget> targets) {
            //keep manual calls
            foreach (var snpAnalysisTarget in targets) snpAnalysisTarget.KeepManualCallsWhenNeed();

            var dest = exper.Analysis.Result.SnpResult.WdResults;
            dest.Clear();
            foreach (var target in targets) {
                foreach (var wdResult in target.SnpResult.WdResults) {
                    dest.Add(wdResult);
                }
            }
        }
    }
}
