using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// Two wells holding a FAM and a VIC assay; FAM amplifies in well 0, and 10% of its
        /// signal shows in the VIC channel; ROX is flat.
        /// </summary>
        private static TestPlate Plate()
        {
            var plate = new TestPlate(2);
            var fam = plate.AddDetector("GeneA", "FAM");
            var vic = plate.AddDetector("GeneB", "VIC");
            for (int w = 0; w < 2; w++)
            {
                plate.SetTask(w, fam, AssayTaskType.Unknown);
                plate.SetTask(w, vic, AssayTaskType.Unknown);
            }
            plate.AddReadings(0, 40, (w, c, r) =>
            {
                double fam = w == 0 ? TestPlate.Sigmoid(r, 22) : 1000;
                return c == 0 ? fam : c == 1 ? 1000 + 0.1 * fam : 1000;
            });
            TestPlates.Prepare(plate.Experiment, 0);
            plate.Experiment.Calibration.Gain.Gains = new byte[] { 1, 1, 1, 1 };
            plate.Experiment.Calibration.FlrProportion.Proportions = new[] { 1.0, 1.0 };
            plate.Experiment.GainSetting.CrosstalkFlag = 1;
            plate.Experiment.Calibration.Crosstalk.DyeCoes.Add(new DyeCoe
            {
                DyeName = "FAM",
                Gains = new byte[] { 1, 1, 1, 1 },
                Intensities = new[] { 1000.0, 100, 0, 0 },
                StartTemp = 50,
                MeltIntensities = new[] { new[] { 1000.0 }, new[] { 100.0 }, new[] { 0.0 }, new[] { 0.0 } },
            });
            return plate;
        }

        private static double[] Readings(Experiment exper, int channel, int well)
        {
            return exper.RawData.Select(x => x.Intensities[channel][well]).ToArray();
        }

        [Fact]
        public void CrosstalkIsTakenOutOfTheOtherChannel()
        {
            var plate = Plate();
            var exper = plate.Experiment;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            Assert.True(exper.Analysis.Result.GetWcResult(0, 1).Ct > 0);

            exper.Calibration.CrosstalkEnabled = true;
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            Assert.True(exper.Analysis.Result.GetWcResult(0, 0).Ct > 0);
            Assert.Equal(0, exper.Analysis.Result.GetWcResult(0, 1).Ct);
            // The analysis corrects copies; the received readings are corrected in place.
            Assert.True(Readings(exper, 1, 0).Max() > 2000);
            new CalibrationAlg().CalibrateOnReceiveData(exper, new FluorescenceInfo { Stage = 0 });
            var vic = Readings(exper, 1, 0);
            Assert.True(vic.Max() - vic.Min() < 1);
        }

        [Fact]
        public void VolumeProportionDividesTheWellsSignal()
        {
            var exper = Plate().Experiment;
            exper.Calibration.FlrProportionEnabled = true;
            // Well 0 has no proportion and is passed over; well 1, amplifying as well 0 does, is
            // still scaled.
            exper.Calibration.FlrProportion.Proportions = new[] { 0, 2.0 };
            foreach (var reading in exper.RawData)
                reading.Intensities[0][1] = reading.Intensities[0][0];
            var before = Readings(exper, 0, 1);
            var single = exper.RawData[39].DeepClone();
            new FlrProportionCaliAlg().CalibrateSingleSampling(single, exper);
            Assert.Equal(before[39] / 2, single.Intensities[0][1], 6);
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            var analysed = exper.Analysis.CtData.GetIntensities(0, 1).ToArray();

            new CalibrationAlg().CalibrateOnReceiveData(exper, new FluorescenceInfo { Stage = 0 });

            // During a run the signal above the well's lowest reading is halved.
            var after = Readings(exper, 0, 1);
            Assert.Equal(before.Min() + (before.Max() - before.Min()) / 2, after.Max(), 6);
            Assert.Equal(before.Min(), after.Min(), 6);
            Assert.Equal(before.Max(), Readings(exper, 0, 0).Max(), 6);

            // The next reading's call, and the analysis after the run, start again from the
            // readings as received.
            new CalibrationAlg().CalibrateOnReceiveData(exper, new FluorescenceInfo { Stage = 0 });
            Assert.Equal(after, Readings(exper, 0, 1));
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            Assert.Equal(analysed, exper.Analysis.CtData.GetIntensities(0, 1));
        }

        [Fact]
        public void PassiveReferenceNormalisesByTheReferenceChannel()
        {
            var plate = Plate();
            var exper = plate.Experiment;
            exper.Calibration.PassiveReferenceDyeName = "ROX";
            // The lamp brightens by 1% a reading: every channel of every well follows it.
            foreach (var reading in exper.RawData.Select((x, i) => (x, i)))
                foreach (var channel in reading.x.Intensities)
                    for (int w = 0; w < channel.Length; w++)
                        channel[w] *= 1 + 0.01 * reading.i;

            new CalibrationAlg().CalibrateOnReceiveData(exper, new FluorescenceInfo { Stage = 0 });

            // Well 1's FAM is flat again, at its level over readings 3 to 5.
            var fam = Readings(exper, 0, 1);
            Assert.All(fam, x => Assert.Equal(1030, x, 6));
        }
    }
}
