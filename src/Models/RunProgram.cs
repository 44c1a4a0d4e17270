using System.Collections.Generic;

namespace Qualero.LineGene.Models
{
    public class RunProgram
    {
        public List<RunStage> Stages { get; set; } = new List<RunStage>();
    }

    public class RunStage
    {
        public RunStageType StageType { get; set; }

        public int CycleCount { get; set; }

        /// <summary>
        /// Hold per increment of a stepwise melt.
        /// </summary>
        public int StepHoldingSeconds { get; set; }

        public List<RunStep> Steps { get; set; } = new List<RunStep>();
    }

    public enum RunStageType
    {
        Preincubation,
        Pcr,
        Melting,
        Infinite,
    }

    public class RunStep
    {
        public double TargetTemp { get; set; }

        public int HoldingSeconds { get; set; }

        /// <summary>
        /// °C per second; 0 takes the fastest rate.
        /// </summary>
        public double RampRate { get; set; }

        public bool IsScan { get; set; }

        public bool IsDissociation { get; set; }

        public bool IsContinueScan { get; set; }

        /// <summary>
        /// The increment of a stepwise melt, or of an extension step per cycle.
        /// </summary>
        public double? StepTemp { get; set; }

        public int? ExtionBeginCycle { get; set; }

        public double? ExtionTargetTemp { get; set; }

        public RunStep DeepClone()
        {
            return (RunStep)MemberwiseClone();
        }
    }
}
