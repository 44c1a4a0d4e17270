using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Tests
{
    /// <summary>
    /// Builds the experiments the tests analyse: a plate of wells, four dyes on channels 1 to 4,
    /// detectors, tasks and synthetic readings.
    /// </summary>
    public class TestPlate
    {
        public const int ChannelCount = 4;

        public readonly Experiment Experiment = new Experiment();

        public TestPlate(int wellCount, ExperimentType type = ExperimentType.AbsoluteQuantification)
        {
            Experiment.Properties.ExperimentType = type;
            foreach (var dye in new[] { "FAM", "VIC", "ROX", "CY5" })
                Experiment.Dyes.Add(new Dye { Name = dye, Channel = Experiment.Dyes.Count + 1 });
            for (short i = 0; i < wellCount; i++)
                Experiment.Plate.Wells.Add(new Well { WellIndex = i });
        }

        /// <summary>
        /// A detector with one assay per dye; returns its first assay.
        /// </summary>
        public Assay AddDetector(string name, params string[] dyes)
        {
            var detector = new Detector { Name = name };
            foreach (var dye in dyes)
                detector.Assays.Add(new Assay { Name = name + "-" + dye, Detector = detector, Dye = Experiment.Dyes.First(x => x.Name == dye) });
            Experiment.Detectors.Add(detector);
            return detector.Assays[0];
        }

        public void SetTask(int wellIndex, Assay assay, AssayTaskType type, double concentration = 0, string sampleId = null)
        {
            var well = Experiment.Plate.Wells[wellIndex];
            var task = well.Tasks.FirstOrDefault(x => x.Detector == assay.Detector);
            if (task == null)
                well.Tasks.Add(task = new DetectorTask { Detector = assay.Detector });
            task.AssayTasks.Add(new AssayTask { Assay = assay, TaskType = type, KnownConcentration = concentration });
            if (sampleId != null)
                well.SampleId = sampleId;
        }

        /// <summary>
        /// Adds count readings of a stage; value(well, channel, reading) gives each intensity.
        /// </summary>
        public void AddReadings(int stageIndex, int count, Func<int, int, int, double> value, Func<int, double> temp = null)
        {
            int wellCount = Experiment.GetWellCount();
            for (int r = 0; r < count; r++)
            {
                var reading = new RawFlrData
                {
                    StageIndex = stageIndex,
                    Temp = temp == null ? 60 : temp(r),
                    Intensities = Enumerable.Range(0, ChannelCount)
                        .Select(c => Enumerable.Range(0, wellCount).Select(w => value(w, c, r)).ToArray()).ToArray(),
                };
                Experiment.RawData.Add(reading);
            }
        }

        /// <summary>
        /// An amplification curve: baseline 1000, plateau 21000, half-way at the given midpoint
        /// cycle (1-based).
        /// </summary>
        public static double Sigmoid(int reading, double midpoint)
        {
            double x = reading + 1;
            return 1000 + 20000 / (1 + Math.Exp(-Math.Log(2) * 1.2 * (x - midpoint)));
        }

        /// <summary>
        /// A melt curve falling from 10000 to 1000 around tm.
        /// </summary>
        public static double MeltCurve(double temp, double tm, double width = 1)
        {
            return 1000 + 9000 / (1 + Math.Exp((temp - tm) / width));
        }
    }
}
