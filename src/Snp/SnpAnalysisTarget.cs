/*
 * Gathers one detector's per-well input for SNP calling. Every plate well with a task on the
 * detector gets a result holding two values, one from each of the detector's first two assays.
 * These are intensities at the setting's cycle or Ct values, depending on the data kind.
 * KeepManualCallsWhenNeed then copies manual genotypes from the experiment's stored results, so it
 * must run before those results are replaced.
 */
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Snp {
    internal class SnpAnalysisTarget : ISnpAnalyzedTarget {

        /// <summary>
        /// Kept so KeepManualCallsWhenNeed can reach the stored results.
        /// </summary>
        private readonly Experiment Exper;

        /// <summary>
        /// 分析的目标
        /// </summary>
        public Detector Detector { get; private set; }

        public SnpDetectorAnalysisSetting SnpSetting { get; private set; }

        public SnpResult SnpResult { get; private set; }

        public SnpAnalysisTarget(Experiment exper, Detector detector) {
            Exper = exper;
            Detector = detector;
            SnpSetting = exper.Analysis.Setting.SnpSetting.FindSetting(detector.Name);
            SnpResult = new SnpResult();

            // Dye channels are 1-based; subtracting one gives the 0-based index that CtData and
            // GetWcResult take.
            var dyeAChannel = detector.Assays[0].Dye.Channel - 1;
            var dyeBChannel = detector.Assays[1].Dye.Channel - 1;
            var cycleIndex = SnpSetting.CycleIndex;

            foreach (var well in exper.Plate.Wells) {
                if (well.Tasks.Any(x => x.Detector == detector) == false) continue;

                var wd = new SnpWdResult(detector.Name, well.WellIndex);
                if (SnpSetting.DataKind == SnpAnalysisDataKind.Fluorescence) {

                    double fltA = exper.Analysis.CtData.GetIntensities(dyeAChannel, well.WellIndex)[cycleIndex];
                    // Intensities below 1 are raised to 1, so both values are at least 1.
                    if (fltA < 1) fltA = 1;

                    double fltB = exper.Analysis.CtData.GetIntensities(dyeBChannel, well.WellIndex)[cycleIndex];
                    if (fltB < 1) fltB = 1;

                    // Index 0 holds dye A and index 1 holds dye B, the order the genotype callers
                    // read.
                    wd.Data = new[] { fltA, fltB };
                }
                else if (SnpSetting.DataKind == SnpAnalysisDataKind.Ct) {

                    double ctA = exper.Analysis.Result.GetWcResult(well.WellIndex, dyeAChannel).Ct;
                    double ctB = exper.Analysis.Result.GetWcResult(well.WellIndex, dyeBChannel).Ct;

                    // ExecuteByCt treats a Ct of 0 as no Ct.
                    wd.Data = new[] { ctA, ctB };
                }

                SnpResult.WdResults.Add(wd);
            }
        }

        public void KeepManualCallsWhenNeed() {

            if (SnpSetting.IsKeepManualCalls == false)
                return;

            //copy
            var srcResults = Exper.Analysis.Result.SnpResult.WdResults;
            foreach (var newResult in SnpResult.WdResults) {
                // Matched by detector name and well index; a well with no stored result, or with
                // an automatic call, keeps its new genotype.
                var srcResult = srcResults.FirstOrDefault(x => x.DetectorName == newResult.DetectorName &&
                             x.WellIndex == newResult.WellIndex);

                if (srcResult == null) continue;
                if(srcResult.IsManual == false) continue;

                newResult.IsManual = true;
                newResult.Genotype = srcResult.Genotype;
            }
        }
    }
}
