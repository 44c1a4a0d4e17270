using System;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Tests
{
    /// <summary>
    /// The analysed plates that several tests share.
    /// </summary>
    public static class TestPlates
    {
        public static readonly double[] StandardConcentrations = { 1e2, 1e3, 1e4, 1e5 };

        public const double UnknownConcentration = 3000;

        /// <summary>
        /// One FAM assay: standards of four concentrations in duplicate (wells 0 to 7), two
        /// unknowns of sample U1 (8, 9) and a negative control (10). A curve rises log2 of its
        /// concentration cycles earlier than one of concentration 1.
        /// </summary>
        public static TestPlate Standards(int stage = 0)
        {
            var plate = new TestPlate(11);
            var assay = plate.AddDetector("GeneA", "FAM");
            var concentrations = new double[11];
            for (int i = 0; i < 8; i++)
            {
                concentrations[i] = StandardConcentrations[i / 2];
                plate.SetTask(i, assay, AssayTaskType.Standard, concentrations[i]);
            }
            plate.SetTask(8, assay, AssayTaskType.Unknown, sampleId: "U1");
            plate.SetTask(9, assay, AssayTaskType.Unknown, sampleId: "U1");
            concentrations[8] = concentrations[9] = UnknownConcentration;
            plate.SetTask(10, assay, AssayTaskType.NC);
            plate.AddReadings(stage, 40, (w, c, r) => c == 0 && concentrations[w] > 0
                ? TestPlate.Sigmoid(r, 38 - Math.Log(concentrations[w], 2)) : 1000);
            Prepare(plate.Experiment, stage);
            return plate;
        }

        public static void Prepare(Experiment exper, int stage)
        {
            exper.Analysis.Setting.CtSetting.UsedStages = new[] { stage };
            AnalysisSettingHelper.PrepareCtAssaySettings(exper.Analysis.Setting.CtSetting.AssaySettings, exper);
        }
    }
}
