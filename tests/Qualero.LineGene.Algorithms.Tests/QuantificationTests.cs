/*
 * Analyses the shared standards plate and checks the Ct order of the dilution series, the fit of
 * the standard curve, the unknown's concentration, the per-sample summaries and the stored
 * intensities.
 */
using System;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class QuantificationTests
    {
        [Fact]
        public void AbsoluteQuantification()
        {
            var plate = TestPlates.Standards();
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(plate.Experiment);

            var result = plate.Experiment.Analysis.Result;
            var cts = result.WcResults.OrderBy(x => x.WellIndex).Select(x => x.Ct).ToArray();
            // Stepping by 2 compares the first well of each standard group with that of the group
            // before it.
            for (int i = 2; i < 8; i += 2)
                Assert.True(cts[i] < cts[i - 2] - 3, "a tenfold standard comes about 3.3 cycles earlier");
            // Well 10 gets a Ct of 0.
            Assert.Equal(0, cts[10]);
            Assert.NotNull(result.WcResults[0].FittedCurve);

            var curve = Assert.Single(result.StandardResults);
            Assert.InRange(curve.Slop, -3.5, -3.1);
            // The correlation must be negative and within 0.001 of −1, since Ct falls as
            // concentration rises.
            Assert.InRange(curve.Correlation, -1, -0.999);
            Assert.Equal(4, curve.NumberOfValidStandard);
            Assert.InRange(result.GetWcResult(8, 0).Concentration, TestPlates.UnknownConcentration * 0.9, TestPlates.UnknownConcentration * 1.1);

            // Four standard groups and the unknown sample, two wells each.
            Assert.Equal(5, result.ScResults.Count);
            Assert.All(result.ScResults, x => Assert.Equal(2, x.WellCount));
            // The U1 summary's mean Ct must equal well 8's Ct.
            Assert.Equal(cts[8], result.ScResults.Single(x => x.Name == "U1").CtMean, 6);
            Assert.Equal(40, plate.Experiment.Analysis.CtData.GetIntensities(0, 8).Length);
        }
    }
}
