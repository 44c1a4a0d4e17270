/*
 * Runs the full HRM analysis on a simulated seven-well plate and checks the melt regions it picks,
 * the genotype it calls for each unknown from the standards, and the aligned and difference curves
 * it keeps. A second pass edits the region bounds and the reference well, then reruns with the
 * region-changed reason to check that alignment and differences follow the new settings. The
 * detectors, tasks, readings and stage program are all set on the plate, and the melt and HRM
 * detector settings prepared, before the first Execute.
 */
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class HrmTests
    {
        [Fact]
        public void HrmGenotypesFromTheStandards()
        {
            // Standards of the three genotypes in wells 0 to 2, unknowns copying them in 3 to 5, and
            // an unknown of a second assay in well 6.
            var plate = new TestPlate(7, ExperimentType.Hrm);
            var assay = plate.AddDetector("GeneA", "FAM");
            var types = new[] { AssayTaskType.StdHomo, AssayTaskType.StdHetero, AssayTaskType.StdMut };
            for (int i = 0; i < 6; i++)
                plate.SetTask(i, assay, i < 3 ? types[i] : AssayTaskType.Unknown);
            plate.SetTask(6, plate.AddDetector("GeneB", "VIC"), AssayTaskType.Unknown);
            // Wells map by w % 3, so unknowns 3, 4 and 5 repeat standards 0, 1 and 2: a single
            // transition at 78 °C or 81 °C for wells of remainder 0 and 2, and the mean of
            // transitions at 77 °C and 80 °C for remainder 1.
            System.Func<int, double, double> curve = (w, t) => (w % 3) == 0 ? TestPlate.MeltCurve(t, 78, 0.5)
                : (w % 3) == 2 ? TestPlate.MeltCurve(t, 81, 0.5)
                : (TestPlate.MeltCurve(t, 77, 0.5) + TestPlate.MeltCurve(t, 80, 0.5)) / 2;
            // 201 readings 0.1 °C apart span 70 to 90 °C; reading 10, for example, is at 71 °C.
            plate.AddReadings(1, 201, (w, c, r) => curve(w, 70 + r * 0.1), r => 70 + r * 0.1);
            var exper = plate.Experiment;
            exper.Program.Stages.Add(new RunStage { StageType = RunStageType.Pcr, CycleCount = 40 });
            exper.Program.Stages.Add(new RunStage { StageType = RunStageType.Melting });
            // Index 1 selects the melting stage, the second stage added to the program above.
            exper.Analysis.Setting.MeltSetting.UsedStageIndex = 1;
            AnalysisSettingHelper.PrepareMeltDetectorSettings(exper.Analysis.Setting.MeltSetting.AssaySettings, exper);
            AnalysisSettingHelper.PrepareHrmDetectorSettings(exper.Analysis.Setting.HRMSetting.HRMAssaySettings, exper);

            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            var region = exper.Analysis.Setting.HRMSetting.HRMAssaySettings.Single(x => x.Assay == assay);
            // The automatic regions must lie wholly below the lowest transition, 77 °C, and wholly
            // above the highest, 81 °C.
            Assert.True(region.PreMeltStart < region.PreMeltStop && region.PreMeltStop < 77);
            Assert.True(81 < region.PostMeltStart && region.PostMeltStart < region.PostMeltStop);
            System.Func<HRMWcResult[]> geneA = () => exper.Analysis.Result.HRMResult.AssayResults
                .Single(x => x.DetectorName == "GeneA").HRMWcResults.OrderBy(x => x.WellIndex).ToArray();
            var results = geneA();
            Assert.Equal(new[] { SnpGenotype.Homo, SnpGenotype.Hetero, SnpGenotype.Mut, SnpGenotype.Homo, SnpGenotype.Hetero, SnpGenotype.Mut },
                results.Select(x => x.Genotype));
            Assert.All(results, x => Assert.Equal(x.AlignedData.Length, x.TempData.Length));
            // The first aligned value of well 0 must be 100.
            Assert.Equal(100, results[0].AlignedData.First(), 6);
            // The kept temperatures must begin at or before the pre-melt start, by no more than 1
            // °C.
            Assert.InRange(results[0].TempData.First(), region.PreMeltStart - 1, region.PreMeltStart);
            // Differences are taken against well 0 until the reference well changes.
            Assert.All(results[3].DifferenceData, x => Assert.Equal(0, x, 6));
            Assert.Contains(results[2].DifferenceData, x => System.Math.Abs(x) > 10);

            // A changed region realigns the curves over it, 5 points beyond each end.
            region.Used = false;
            region.PreMeltStart = 73;
            region.PreMeltStop = 73.5;
            region.PostMeltStart = 83;
            region.PostMeltStop = 83.5;
            exper.Analysis.Setting.HRMSetting.ReferenceWellIndex = 2;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.PrePostMeltRegionChanged).Execute(exper);
            results = geneA();
            // With readings 0.1 °C apart, five points beyond each end give 73 − 0.5 = 72.5 and
            // 83.5 + 0.5 = 84.
            Assert.Equal(72.5, results[0].TempData.First(), 6);
            Assert.Equal(84, results[0].TempData.Last(), 6);

            // With well 2 as the reference, its copy in well 5 differs by nothing, while well 3,
            // which matched the old reference, now differs.
            Assert.All(results[5].DifferenceData, x => Assert.Equal(0, x, 6));
            Assert.Contains(results[3].DifferenceData, x => System.Math.Abs(x) > 10);
        }
    }
}
