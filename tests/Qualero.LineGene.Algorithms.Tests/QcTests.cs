/*
 * Analyses an eight-well plate in the normal way, then applies four enabled QC rules and one
 * disabled rule through QcAlg, checking that each enabled rule reports exactly the one well that
 * breaks it.
 */
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.QC;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class QcTests
    {
        [Fact]
        public void EachRuleReportsTheWellThatBreaksIt()
        {
            // Per task type a well that amplifies and one that does not.
            var plate = new TestPlate(8);
            var assay = plate.AddDetector("GeneA", "FAM");
            var types = new[] { AssayTaskType.NC, AssayTaskType.PC, AssayTaskType.Unknown, AssayTaskType.Standard };
            // i / 2 pairs the wells: 0 and 1 are NC, 2 and 3 are PC, 4 and 5 are unknowns, 6 and 7
            // are standards.
            for (int i = 0; i < 8; i++)
                plate.SetTask(i, assay, types[i / 2], 1000, "S" + i);
            // Only even wells amplify, with a midpoint at 24 on channel 0; odd wells stay flat at
            // 1000.
            plate.AddReadings(0, 40, (w, c, r) => c == 0 && w % 2 == 0 ? TestPlate.Sigmoid(r, 24) : 1000);
            TestPlates.Prepare(plate.Experiment, 0);
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(plate.Experiment);

            var rules = new[] { KnownQcRules.NcAmp, KnownQcRules.PcNoAmp, KnownQcRules.UnkNoAmp, KnownQcRules.StdNoAmp }
                .Select(x => new QcRule { RuleId = x, IsUsed = true, Value = 35 }).ToList();
            // A disabled duplicate of NcAmp; the count of 4 below shows that it yields no result.
            rules.Add(new QcRule { RuleId = KnownQcRules.NcAmp, IsUsed = false, Value = 35 });
            var results = new QcAlg().Execute(plate.Experiment, new QcSetting { Rules = rules });

            Assert.Equal(4, results.Count);
            Assert.All(results, x => Assert.Same(assay, x.Assay));
            // Only the amplifying negative control breaks NcAmp; each NoAmp rule flags the odd,
            // flat well of its pair.
            Assert.Equal(new[] { 0 }, results.Single(x => x.RuleId == KnownQcRules.NcAmp).Wells);
            Assert.Equal(new[] { 3 }, results.Single(x => x.RuleId == KnownQcRules.PcNoAmp).Wells);
            Assert.Equal(new[] { 5 }, results.Single(x => x.RuleId == KnownQcRules.UnkNoAmp).Wells);
            Assert.Equal(new[] { 7 }, results.Single(x => x.RuleId == KnownQcRules.StdNoAmp).Wells);
        }
    }
}
