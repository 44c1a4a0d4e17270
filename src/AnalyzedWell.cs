using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// A container of the analysed well properties.
    /// </summary>
    public class AnalyzedWell
    {
        /// <summary>
        /// Gets the well's index.
        /// </summary>
        public short WellIndex { get; private set; }

        /// <summary>
        /// Gets the well's detect task type.
        /// </summary>
        public AssayTaskType TaskType { get; private set; }

        /// <summary>
        /// Gets the well's detect task's known concentration.
        /// </summary>
        public double KnownConcentration { get; private set; }

        /// <summary>
        /// Gets the well's detect task's fitted curve.
        /// </summary>
        public FittedCurve FittedCurve { get; set; }

        /// <summary>
        /// Gets the well's Ct value.
        /// </summary>
        public double Ct { get; set; }

        /// <summary>
        /// Gets the well's detect task's calculated concentration.
        /// </summary>
        public double Concentration { get; set; }

        /// <summary>
        /// Throws if the well has no task for the assay.
        /// </summary>
        public AnalyzedWell(Well well, Assay assay)
        {
            WellIndex = well.WellIndex;

            AssayTask task = well.FindAssayTask(assay);
            TaskType = task.TaskType;
            KnownConcentration = task.KnownConcentration;
        }

        /// <summary>
        /// Builds a well result without a Well object, from values supplied directly.
        /// </summary>
        public AnalyzedWell(short wellIndex, AssayTaskType taskType, double knownConcentration)
        {
            WellIndex = wellIndex;
            TaskType = taskType;
            KnownConcentration = knownConcentration;
        }
    }
}
