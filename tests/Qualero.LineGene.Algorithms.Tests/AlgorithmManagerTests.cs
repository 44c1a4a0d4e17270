/*
 * Checks the Ct algorithm registry of the shared analysis manager: the built-in names and their
 * display names in order, lookup by name, and that both a duplicate registration and an unknown
 * name throw.
 */
using System;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.Commons;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class AlgorithmManagerTests
    {
        [Fact]
        public void CtAlgorithmRegistry()
        {
            var manager = (IAnalysisAlgorithmManagerEx)AlgorithmManager.Analysis;

            var infos = manager.GetCtAlgorithmInfos();
            // Only the first three entries are compared, in order; the list may hold more.
            Assert.Equal(new[] { "Default", "MaxSecondDerivative", "Linreg" }, infos.Take(3).Select(x => x.Name));
            Assert.Equal(new[] { "Default", "Maximum second derivative", "Linear regression" }, infos.Take(3).Select(x => x.LocalizedName));
            Assert.IsType<CtAnalysisAlgorithm>(manager.GetCtAlgorithm("Linreg"));

            Assert.Throws<Exception>(() => manager.RegistryCtAlgorithm(new CtAnalysisAlgInfo("Linreg"), x => new CtAnalysisAlgorithm()));
            Assert.Throws<Exception>(() => manager.GetCtAlgorithm("NoSuchAlgorithm"));
        }
    }
}
