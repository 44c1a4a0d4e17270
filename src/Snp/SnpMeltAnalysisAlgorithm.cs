/*
 * Runs SNP calling without touching any cycle index. Each used detector gets a target that
 * SnpAnalysisDetectorAlg classifies. Manual calls are then copied in, and the stored results are
 * replaced.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Snp {
    public class SnpMeltAnalysisAlgorithm : IAnalysisAlgorithm {
        public void Execute(Experiment exper) {
            var detectorAlg = new SnpAnalysisDetectorAlg();
            var targets = new List<SnpAnalysisTarget>();
            var detectors = exper.Plate.GetUsedDetectors();
            foreach (var detector in detectors) {
                var target = new SnpAnalysisTarget(exper, detector);
                detectorAlg.Execute(target, exper);
                targets.Add(target);
            }

            AcceptResult(exper, targets);
        }

        private void AcceptResult(Experiment exper, IEnumerable<SnpAnalysisTarget> targets) {

            //keep manual calls
            var dest = exper.Analysis.Result.SnpResult.WdResults;
            // Same copy as KeepManualCallsWhenNeed, done inline against dest.
            foreach (var target in targets) {
                if (target.SnpSetting.IsKeepManualCalls == false) continue;

                foreach (var newResult in target.SnpResult.WdResults) {
                    var srcResult = dest.FirstOrDefault(x => x.DetectorName == newResult.DetectorName &&
                             x.WellIndex == newResult.WellIndex);

                    if (srcResult == null) continue;
                    if (srcResult.IsManual == false) continue;

                    newResult.IsManual = true;
                    newResult.Genotype = srcResult.Genotype;
                }
            }

            // Must follow the copy loop, which reads manual calls from this same list.
            dest.Clear();
            foreach (var target in targets) {
                foreach (var wdResult in target.SnpResult.WdResults) dest.Add(wdResult);
            }
        }
    }
}
