/*
 * Checks relative quantification on simulated plates by the ΔΔCt method and by the standard-curve
 * method, and checks that bad input is rejected. The standard-curve test builds a gene study
 * directly from the plate's wells and hand-made Ct results, then calls RelativeAnalysisAlgorithm
 * on it alone.
 */
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.Relative;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class RelativeTests
    {
        [Fact]
        public void DeltaDeltaCt()
        {
            var plate = TestPlates.Relative();
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(plate.Experiment);

            var results = plate.Experiment.Analysis.Result.RqResult.SdResults;
            Assert.Equal(2, results.Count);
            var reference = results.Single(x => x.SampleId == "Ref");
            // The Ref sample is the one compared against, so its relative quantity is 1.
            Assert.True(reference.IsStandardComparison);
            Assert.Equal(1, reference.Avg, 6);
            var sample = results.Single(x => x.SampleId == "S");
            Assert.Equal("Target", sample.DetectorName);
            // A ΔΔCt of −2 gives 2^2 = 4, the range asserted for Avg below.
            Assert.Equal(-2, sample.DeltaDeltaCt, 1);
            Assert.InRange(sample.Avg, 3.8, 4.2);
            Assert.InRange(sample.DeltaCtSD, 0.05, 0.5);
            Assert.True(sample.Min < sample.Avg && sample.Avg < sample.Max);
        }
    
        [Fact]
        public void GeneStudyByStandardCurveMethod()
        {
            // The merged wells of a study, with their quantities: the target is 4 times as
            // abundant, relative to the reference gene, in sample S as in sample Ref.
            var plate = TestPlates.Relative(RqAnalysisAlgorithm.Standard);
            var study = new GeneStudyInfo { RqSetting = plate.Experiment.Analysis.Setting.RqSetting };
            // With one standard deviation, Min and Max lie one deviation on either side of the
            // sample's mean.
            study.RqSetting.StandardDeviations = 1;
            study.MergedExperiment.Wells.AddRange(plate.Experiment.Plate.Wells);
            // Channel 0 carries these target quantities and channel 1 a reference-gene quantity of
            // 1000 in every well, so the last three wells give 0.4, 0.44 and 0.36 and the first
            // three give 0.1, 0.11 and 0.09.
            var targetQuantity = new[] { 100, 110, 90, 400, 440, 360.0 };
            for (short w = 0; w < 6; w++)
            {
                study.MergedExperiment.WcResults.Add(new CtWcResult { WellIndex = w, ChannelIndex = 0, Ct = 25, Concentration = targetQuantity[w] });
                study.MergedExperiment.WcResults.Add(new CtWcResult { WellIndex = w, ChannelIndex = 1, Ct = 20, Concentration = 1000 });
            }

            new RelativeAnalysisAlgorithm().Execute(new RqAnalysisContext(study));

            var sample = study.RqResult.SdResults.Single(x => x.SampleId == "S");
            // The mean of 0.4, 0.44 and 0.36 is 0.4, and their sample deviation is √((0 + 0.0016 +
            // 0.0016) / 2) = 0.04.
            Assert.Equal(0.4, sample.NormalizedQuantityMean, 6);
            Assert.Equal(0.04, sample.NormalizedQuantityStdDev, 6);
            // Dividing by Ref's mean of 0.1 gives 0.4 / 0.1 = 4, (0.4 − 0.04) / 0.1 = 3.6 and (0.4
            // + 0.04) / 0.1 = 4.4.
            Assert.Equal(4, sample.Avg, 6);
            Assert.Equal(3.6, sample.Min, 6);
            Assert.Equal(4.4, sample.Max, 6);
            Assert.Equal(1, study.RqResult.SdResults.Single(x => x.SampleId == "Ref").Avg, 6);
        }
    
        [Fact]
        public void RelativeQuantificationRejectsBadInput()
        {
            var absolute = TestPlates.Standards().Experiment;
            // An absolute-quantification experiment makes the relative algorithm throw.
            Assert.Throws<System.Exception>(() => new RelativeAnalysisAlgorithm().Execute(absolute));

            var plate = TestPlates.Relative();
            // A confidence level of 90 makes the whole normal analysis throw.
            plate.Experiment.Analysis.Setting.RqSetting.ConfidenceLevel = 90;
            Assert.Throws<System.Exception>(() => AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(plate.Experiment));
        }
    }
}
