/*
 * Runs melt-curve analysis on simulated plates and checks the peaks found in each well, the
 * recount of valid peaks after the threshold changes, and how an SNP-type melt run fills one SNP
 * result per well. The second test adds a manual call before the analysis, so that keeping manual
 * calls can be checked.
 */
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class MeltTests
    {
        [Fact]
        public void MeltPeaksAndThresholdChange()
        {
            var tms = new[] { 80.0, 80.0, 85.0, 85.0 };
            var plate = TestPlates.Melt(tms, 0.5, ExperimentType.AbsoluteQuantification);
            var exper = plate.Experiment;

            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            var assayResult = Assert.Single(exper.Analysis.Result.MeltResult.AssayResults);
            Assert.True(assayResult.PeakThreshold > 0);
            foreach (var wc in assayResult.WcResults)
            {
                Assert.Equal(1, wc.ValidPeakCount);
                Assert.InRange(wc.Peaks[0].Temp, tms[wc.WellIndex] - 0.5, tms[wc.WellIndex] + 0.5);
                // Five derivative points per 0.5 °C interval.
                Assert.Equal(70 * 5 + 1, wc.Derivatives.Length);
            }

            // One above the tallest first peak of any well, so that no peak can reach the
            // threshold.
            assayResult.PeakThreshold = assayResult.WcResults.Max(x => x.Peaks[0].Derivative) + 1;
            // A well result without peak data has no valid peak.
            assayResult.WcResults[0].Peaks = null;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.MeltThresholdChanged).Execute(exper);

            // Well 0, whose peaks are null, also counts 0 valid peaks.
            Assert.All(assayResult.WcResults, x => Assert.Equal(0, x.ValidPeakCount));
        }
    
        [Fact]
        public void SnpMeltFillsTheSnpWellResults()
        {
            var plate = TestPlates.Melt(new[] { 78.0, 82.0, 82.0 }, 0.5, ExperimentType.Snp);
            var exper = plate.Experiment;
            // The SNP detector settings are prepared first, so that DetectorSettings[0] exists
            // before it is changed.
            AnalysisSettingHelper.PrepareSnpDetectorSettings(exper.Analysis.Setting.SnpSetting.DetectorSettings, exper);
            exper.Analysis.Setting.SnpSetting.DetectorSettings[0].IsKeepManualCalls = true;
            var manual = new SnpWdResult("Snp1", 1) { IsManual = true, Genotype = SnpGenotype.Wild };
            // A manual Wild call for well 1 is in place before the run, with keeping manual calls
            // switched on.
            exper.Analysis.Result.SnpResult.WdResults.Add(manual);

            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            // Both dyes' melt curves are analysed, then one SNP result a well.
            Assert.Equal(2, exper.Analysis.Result.MeltResult.AssayResults.Count);
            var results = exper.Analysis.Result.SnpResult.WdResults.OrderBy(x => x.WellIndex).ToArray();
            Assert.Equal(new short[] { 0, 1, 2 }, results.Select(x => x.WellIndex));
            Assert.All(results, x => Assert.Equal("Snp1", x.DetectorName));
            Assert.True(results[1].IsManual);
            Assert.Equal(SnpGenotype.Wild, results[1].Genotype);
            // Well 2 melts like well 1 yet is left at None, so the Wild in well 1 is the manual
            // call kept through the run.
            Assert.Equal(SnpGenotype.None, results[2].Genotype);
        }
    }
}
