using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class RunTests
    {
        [Fact]
        public void RunTimeOfPcrAndStepwiseMelt()
        {
            var program = new RunProgram();
            program.Stages.Add(new RunStage
            {
                StageType = RunStageType.Pcr,
                CycleCount = 2,
                Steps =
                {
                    new RunStep { TargetTemp = 95, HoldingSeconds = 10 },
                    new RunStep { TargetTemp = 60, HoldingSeconds = 20, IsScan = true },
                },
            });
            program.Stages.Add(new RunStage
            {
                StageType = RunStageType.Melting,
                StepHoldingSeconds = 5,
                Steps = { new RunStep { TargetTemp = 62, StepTemp = 0.5, IsDissociation = true, IsScan = true } },
            });

            var units = RunUnitExtender.Extend(program);

            // Two cycles of two steps, then 60 to 62 in five readings, the first at 60.
            Assert.Equal(9, units.Count);
            Assert.Equal(new[] { 60, 60.5, 61, 61.5, 62 }, units.Skip(4).Select(x => x.TargetTemp));
            // PCR: ramps of 20, 10, 10, 10 s at 3.5 °C/s, holds of 60 s and four 11 s overshoots
            // (154 s); melt: one still ramp of 5 s, four 0.5 °C ramps of 5.14 s, five 5 s holds,
            // and, with no overshoot, each 5.5 s scan outlasts its hold by 0.5 s.
            Assert.Equal(207, RunUnitExtender.GetTotalRunSeconds(units, 1));
        }

        [Fact]
        public void RawReadingsBecomeOneIntensityPerWell()
        {
            var flrs = Enumerable.Range(1, 11).Select(x => (double)x)
                .Concat(Enumerable.Range(1, 11).Select(x => x * 10.0)).ToArray();

            var intensities = AlgorithmManager.RunAlgorithm.Execute(new RunChannelFlr { Flrs = flrs });

            // The mean of each well's five largest readings.
            Assert.Equal(new[] { 9.0, 90.0 }, intensities);
        }
    }
}
