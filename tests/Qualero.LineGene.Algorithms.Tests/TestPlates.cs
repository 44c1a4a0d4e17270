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
    
        /// <summary>
        /// One FAM assay (two for SNP: FAM and VIC) on a well per melting temperature, with melt
        /// readings of stage 1 from 60 to 95 °C in the given steps.
        /// </summary>
        public static TestPlate Melt(double[] tms, double step, ExperimentType type)
        {
            var plate = new TestPlate(tms.Length, type);
            var assay = type == ExperimentType.Snp ? plate.AddDetector("Snp1", "FAM", "VIC") : plate.AddDetector("GeneA", "FAM");
            for (int i = 0; i < tms.Length; i++)
                foreach (var a in assay.Detector.Assays)
                    plate.SetTask(i, a, AssayTaskType.Unknown, sampleId: "S" + i);
            int count = (int)System.Math.Round(35 / step) + 1;
            plate.AddReadings(1, count, (w, c, r) => TestPlate.MeltCurve(60 + r * step, tms[w]), r => 60 + r * step);
            var exper = plate.Experiment;
            exper.Program.Stages.Add(new RunStage { StageType = RunStageType.Pcr, CycleCount = 40 });
            exper.Program.Stages.Add(new RunStage { StageType = RunStageType.Melting });
            exper.Analysis.Setting.MeltSetting.UsedStageIndex = 1;
            AnalysisSettingHelper.PrepareMeltDetectorSettings(exper.Analysis.Setting.MeltSetting.AssaySettings, exper);
            return plate;
        }
    
        /// <summary>
        /// Relative quantification: every well holds the target (FAM) and the reference gene
        /// (VIC). Sample Ref (wells 0 to 2) is the reference sample; in sample S (3 to 5) the
        /// target rises two cycles earlier, the reference gene at the same cycle.
        /// </summary>
        public static TestPlate Relative(RqAnalysisAlgorithm algorithm = RqAnalysisAlgorithm.DeltaCt)
        {
            var plate = new TestPlate(6, ExperimentType.RelativeQuantification);
            var target = plate.AddDetector("Target", "FAM");
            var reference = plate.AddDetector("Reference", "VIC");
            var spread = new[] { 0, 0.15, -0.15 };
            for (int i = 0; i < 6; i++)
            {
                string sample = i < 3 ? "Ref" : "S";
                plate.SetTask(i, target, AssayTaskType.Unknown, sampleId: sample);
                plate.SetTask(i, reference, AssayTaskType.Unknown, sampleId: sample);
            }
            plate.AddReadings(0, 40, (w, c, r) => c == 0 ? TestPlate.Sigmoid(r, (w < 3 ? 25 : 23) + spread[w % 3])
                : c == 1 ? TestPlate.Sigmoid(r, 20 - spread[w % 3]) : 1000);
            var setting = plate.Experiment.Analysis.Setting.RqSetting;
            setting.Algorithm = algorithm;
            setting.ReferenceSampleId = "Ref";
            setting.EndogenousControls.Add("Reference");
            setting.ConfidenceLevel = 95;
            Prepare(plate.Experiment, 0);
            return plate;
        }
    
        /// <summary>
        /// An SNP plate of one two-dye detector: FAM amplifies alone in wells 0 and 1, VIC alone
        /// in 2 and 3, both in 4 and 5, neither in 6.
        /// </summary>
        public static TestPlate Snp(SnpAnalysisDataKind dataKind)
        {
            var plate = new TestPlate(7, ExperimentType.Snp);
            var assay = plate.AddDetector("Snp1", "FAM", "VIC");
            for (int i = 0; i < 7; i++)
            {
                plate.SetTask(i, assay, AssayTaskType.Unknown);
                plate.SetTask(i, assay.Detector.Assays[1], AssayTaskType.Unknown);
            }
            var fam = new[] { true, true, false, false, true, true, false };
            var vic = new[] { false, false, true, true, true, true, false };
            plate.AddReadings(0, 40, (w, c, r) => (c == 0 && fam[w]) || (c == 1 && vic[w]) ? TestPlate.Sigmoid(r, 24) : 1000);
            var exper = plate.Experiment;
            exper.Program.Stages.Add(new RunStage { StageType = RunStageType.Pcr, CycleCount = 40 });
            Prepare(exper, 0);
            AnalysisSettingHelper.PrepareSnpDetectorSettings(exper.Analysis.Setting.SnpSetting.DetectorSettings, exper);
            exper.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind = dataKind;
            return plate;
        }
    }
}
