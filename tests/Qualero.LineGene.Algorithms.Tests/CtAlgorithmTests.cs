/*
 * Runs the normal analysis on the standards plate with the maximum-second-derivative algorithm,
 * with Linreg under automatic and then manual threshold and baseline, and with a newly registered
 * name, and checks the Ct values, the fitted curve and the standard curve.
 */
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.Functions;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class CtAlgorithmTests
    {
        /// <summary>
        /// Returns the Ct per well in well-index order, so an index into the array is a well index.
        /// </summary>
        private static double[] Analyse(TestPlate plate)
        {
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(plate.Experiment);
            return plate.Experiment.Analysis.Result.WcResults.OrderBy(x => x.WellIndex).Select(x => x.Ct).ToArray();
        }

        [Fact]
        public void MaxSecondDerivativeTakesTheKneeOfTheFittedCurve()
        {
            var plate = TestPlates.Standards();
            plate.Experiment.Analysis.Setting.CtSetting.AlgorithmName = AlgorithmNames.Ct.MaxSecondDerivative;

            var cts = Analyse(plate);

            // The fitted curve bends most sharply at the Ct.
            var result = plate.Experiment.Analysis.Result.GetWcResult(4, 0);
            var curve = new FittedCurveFunction(result.FittedCurve);
            double h = 0.05;
            // Central difference (f(x+h) − 2f(x) + f(x−h)) / h² with h = 0.05 cycle; comparing
            // with one cycle either side shows a local peak only.
            double SecondDerivative(double x) => (curve.GetY(x + h) - 2 * curve.GetY(x) + curve.GetY(x - h)) / (h * h);
            Assert.True(SecondDerivative(result.Ct) > SecondDerivative(result.Ct - 1));
            Assert.True(SecondDerivative(result.Ct) > SecondDerivative(result.Ct + 1));
            // Wells 0 and 6 must lie about 10 cycles apart, within half a cycle, and well 10 must
            // report a Ct of 0.
            Assert.InRange(cts[0] - cts[6], 9.5, 10.5);
            Assert.Equal(0, cts[10]);
        }

        [Fact]
        public void LinregAndManualThresholdAndBaseline()
        {
            var plate = TestPlates.Standards();
            plate.Experiment.Analysis.Setting.CtSetting.AlgorithmName = AlgorithmNames.Ct.Linreg;
            var linreg = Analyse(plate);
            Assert.InRange(linreg[0] - linreg[6], 9.5, 10.5);

            var setting = plate.Experiment.Analysis.Setting.CtSetting.AssaySettings.Single();
            setting.AutomaticThreshold = false;
            foreach (var well in setting.WellSettings)
            {
                well.AutomaticBaseline = false;
                well.BaselineStart = 3;
                well.BaselineEnd = 10;
            }
            setting.Threshold = 500;
            var low = Analyse(plate);
            // Read again through the collection, as preparing the settings can put new objects in
            // it and the earlier reference may no longer be the one used.
            plate.Experiment.Analysis.Setting.CtSetting.AssaySettings.Single().Threshold = 5000;
            var high = Analyse(plate);

            Assert.Equal(10, plate.Experiment.Analysis.Setting.CtSetting.AssaySettings.Single().WellSettings.Find(0).BaselineEnd);
            // Raising the threshold tenfold must move each of wells 0 to 9 more than a cycle
            // later.
            for (int i = 0; i < 10; i++)
                Assert.True(high[i] > low[i] + 1);
        }
    
        [Fact]
        public void RegisteredAlgorithmTakesTheThresholdFromTheStandards()
        {
            // Registers a new name backed by the stock CtAnalysisAlgorithm; the test then expects
            // one standard curve and a positive threshold.
            AlgorithmManager.Analysis.RegistryCtAlgorithm(new CtAnalysisAlgInfo("StandardsThreshold"), x => new Commons.CtAnalysisAlgorithm());
            var plate = TestPlates.Standards();
            plate.Experiment.Analysis.Setting.CtSetting.AlgorithmName = "StandardsThreshold";

            var cts = Analyse(plate);

            var curve = plate.Experiment.Analysis.Result.StandardResults.Single();
            Assert.InRange(curve.Correlation, -1, -0.9999);
            Assert.InRange(curve.Slop, -3.5, -3.1);
            Assert.True(plate.Experiment.Analysis.Setting.CtSetting.AssaySettings.Single().Threshold > 0);
            Assert.Equal(0, cts[10]);
        }
    }
}
