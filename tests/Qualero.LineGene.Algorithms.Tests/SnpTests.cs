using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class SnpTests
    {
        private static SnpGenotype[] Genotypes(Experiment exper)
        {
            return exper.Analysis.Result.SnpResult.WdResults.OrderBy(x => x.WellIndex).Select(x => x.Genotype).ToArray();
        }

        private static readonly SnpGenotype[] Expected =
        {
            SnpGenotype.Mutation, SnpGenotype.Mutation, SnpGenotype.Wild, SnpGenotype.Wild,
            SnpGenotype.Gray, SnpGenotype.Gray, SnpGenotype.Ignore,
        };

        [Fact]
        public void GenotypesByEndPointFluorescence()
        {
            var exper = TestPlates.Snp(SnpAnalysisDataKind.Fluorescence).Experiment;
            var setting = exper.Analysis.Setting.SnpSetting.DetectorSettings[0];

            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            Assert.Equal(39, setting.CycleIndex);
            Assert.Equal(Expected, Genotypes(exper));

            // A changed cycle reruns only the SNP call, at that cycle: cycle 3 is too early to
            // call anything.
            exper.Analysis.Result.WcResults.Clear();
            setting.CycleIndex = 3;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.SnpCycleChanged).Execute(exper);
            Assert.All(Genotypes(exper), x => Assert.Equal(SnpGenotype.None, x));
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.SnpSettingChanged).Execute(exper);
            Assert.Equal(Expected, Genotypes(exper));
            Assert.Empty(exper.Analysis.Result.WcResults);

            // A manual call survives a full analysis while manual calls are kept.
            setting.IsKeepManualCalls = true;
            var manual = exper.Analysis.Result.SnpResult.WdResults.Single(x => x.WellIndex == 0);
            manual.IsManual = true;
            manual.Genotype = SnpGenotype.Wild;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            var kept = exper.Analysis.Result.SnpResult.WdResults.Single(x => x.WellIndex == 0);
            Assert.True(kept.IsManual);
            Assert.Equal(SnpGenotype.Wild, kept.Genotype);
            Assert.Equal(SnpGenotype.Mutation, Genotypes(exper)[1]);
        }

        [Fact]
        public void GenotypesByCtQuadrants()
        {
            var exper = TestPlates.Snp(SnpAnalysisDataKind.Ct).Experiment;
            var setting = exper.Analysis.Setting.SnpSetting.DetectorSettings[0];

            // Both thresholds 0 (automatic): three cycles before the end of the 40-cycle PCR stage
            // are written back and judged by, and a missing Ct still lies past its threshold.
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            Assert.Equal(37, setting.XCtThreshold);
            Assert.Equal(37, setting.YCtThreshold);
            Assert.Equal(Expected, Genotypes(exper));

            // Fixed thresholds: each detector is judged by its own setting, not the first one.
            setting.XCtThreshold = 35;
            setting.YCtThreshold = 35;
            exper.Analysis.Setting.SnpSetting.DetectorSettings.Insert(0, new SnpDetectorAnalysisSetting { DetectorName = "Other", XCtThreshold = 15, YCtThreshold = 15 });
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            Assert.Equal(Expected, Genotypes(exper));
        }
    }
}
