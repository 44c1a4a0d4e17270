using System.Linq;
using Qualero.LineGene.Algorithms;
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
            Assert.True(reference.IsStandardComparison);
            Assert.Equal(1, reference.Avg, 6);
            var sample = results.Single(x => x.SampleId == "S");
            Assert.Equal("Target", sample.DetectorName);
            Assert.Equal(-2, sample.DeltaDeltaCt, 1);
            Assert.InRange(sample.Avg, 3.8, 4.2);
            Assert.InRange(sample.DeltaCtSD, 0.05, 0.5);
            Assert.True(sample.Min < sample.Avg && sample.Avg < sample.Max);
        }
    }
}
