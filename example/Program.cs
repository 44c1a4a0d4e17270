using System;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Example
{
    /// <summary>
    /// A caller of the library: four standards and two unknowns of one FAM assay, 40 cycles of
    /// synthetic readings, the full analysis, then each well's Ct and concentration.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var exper = new Experiment();
            exper.Dyes.Add(new Dye { Name = "FAM", Channel = 1 });
            var detector = new Detector { Name = "GeneA" };
            var assay = new Assay { Name = "GeneA", Detector = detector, Dye = exper.Dyes[0] };
            detector.Assays.Add(assay);
            exper.Detectors.Add(detector);

            // Known concentrations of the standards, and the true ones of the two unknowns.
            double[] concentrations = { 1e2, 1e3, 1e4, 1e5, 500, 20000 };
            for (short i = 0; i < concentrations.Length; i++)
            {
                var type = i < 4 ? AssayTaskType.Standard : AssayTaskType.Unknown;
                var task = new AssayTask { Assay = assay, TaskType = type, KnownConcentration = i < 4 ? concentrations[i] : 0 };
                var well = new Well { WellIndex = i, SampleId = type == AssayTaskType.Standard ? "STD" + i : "U" + i };
                well.Tasks.Add(new DetectorTask { Detector = detector, AssayTasks = { task } });
                exper.Plate.Wells.Add(well);
            }

            // One reading per cycle of stage 0, Intensities[channel][well]: a curve rises one
            // cycle earlier for each doubling of its concentration.
            for (int cycle = 1; cycle <= 40; cycle++)
            {
                var values = concentrations.Select(c => 1000 + 20000 / (1 + Math.Exp(-0.83 * (cycle - 38 + Math.Log(c, 2))))).ToArray();
                exper.RawData.Add(new RawFlrData { StageIndex = 0, Intensities = new[] { values } });
            }

            exper.Analysis.Setting.CtSetting.UsedStages = new[] { 0 };
            AnalysisSettingHelper.PrepareCtAssaySettings(exper.Analysis.Setting.CtSetting.AssaySettings, exper);
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);

            var result = exper.Analysis.Result;
            foreach (var well in exper.Plate.Wells)
            {
                var wc = result.GetWcResult(well.WellIndex, 0);
                Console.WriteLine("{0,-6} Ct {1,6:F2}  concentration {2}", well.SampleId, wc.Ct, ConcentrationHelper.Format(wc.Concentration));
            }
            foreach (var curve in result.StandardResults)
                Console.WriteLine("Standard curve: slope {0:F3}, intercept {1:F3}, R {2:F4}", curve.Slop, curve.Intercept, curve.Correlation);
        }
    }
}
