/*
 * Extracts standard curves from the shared standards plate, imports them into a plate holding only
 * unknowns, and checks that the unknowns are quantified against them. The extracted source is
 * added to the imported assays before the used curves are prepared and then suggested, and both
 * steps come before the analysis runs.
 */
using System;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class ImportedStandardCurveTests
    {
        [Fact]
        public void UnknownsAreQuantifiedByImportedCurves()
        {
            var extracted = new StandardCurveExtractor().Extract(TestPlates.Standards().Experiment).ToArray();
            var source = Assert.Single(extracted);
            Assert.Equal(8, source.Curves.Count);

            // A plate of unknowns only: 1000 and 30000 copies.
            var plate = new TestPlate(2);
            var assay = plate.AddDetector("GeneA", "FAM");
            var concentrations = new[] { 1000.0, 30000 };
            plate.SetTask(0, assay, AssayTaskType.Unknown, sampleId: "U1");
            plate.SetTask(1, assay, AssayTaskType.Unknown, sampleId: "U2");
            // Only channel 0 amplifies, with its midpoint at 38 − log2(copies): 1000 copies gives
            // about 28.0 and 30000 about 23.1, one cycle earlier for each doubling.
            plate.AddReadings(0, 40, (w, c, r) => c == 0 ? TestPlate.Sigmoid(r, 38 - Math.Log(concentrations[w], 2)) : 1000);
            var exper = plate.Experiment;
            TestPlates.Prepare(exper, 0);
            var stdCurveSetting = exper.Analysis.Setting.StdCurveSetting;
            stdCurveSetting.IsUsedImportedSetting = true;
            stdCurveSetting.ImportedSetting.ImportedAssays.AddRange(extracted);

            AnalysisSettingHelper.PrepeareUsedImportedStdCurves(exper);
            AnalysisSettingHelper.SuggestUsedImportedStdCurves(exper);
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            Assert.Equal(source.AssayId, stdCurveSetting.ImportedSetting.UsedAssays.Single().ImportedAssayId);
            var result = exper.Analysis.Result;
            Assert.Equal(8, result.ExWcResults.Count);
            // Results of imported wells are indexed past this plate's wells 0 and 1, and each one
            // has a Ct.
            Assert.All(result.ExWcResults, x => Assert.True(x.WellIndex >= 2 && x.Ct > 0));
            // A slope of −3.5 to −3.1 cycles per tenfold step lies around the −3.32 that exact
            // doubling each cycle would give.
            Assert.InRange(result.StandardResults.Single().Slop, -3.5, -3.1);
            for (short w = 0; w < 2; w++)
                Assert.InRange(result.GetWcResult(w, 0).Concentration, concentrations[w] * 0.9, concentrations[w] * 1.1);
            // The imported standards are summarised by concentration, like the plate's own.
            Assert.Equal(4, result.ScResults.Count(x => x.TaskType == AssayTaskType.Standard && x.WellCount == 2));
        }
    }
}
