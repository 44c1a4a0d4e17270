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

            assayResult.PeakThreshold = assayResult.WcResults.Max(x => x.Peaks[0].Derivative) + 1;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.MeltThresholdChanged).Execute(exper);

            Assert.All(assayResult.WcResults, x => Assert.Equal(0, x.ValidPeakCount));
        }
    }
}
