using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms;

namespace Qualero.LineGene.Models
{
    public class Plate
    {
        /// <summary>
        /// The wells in index order: a well's position is its WellIndex.
        /// </summary>
        public WellCollection Wells { get; set; } = new WellCollection();

        /// <summary>
        /// Every assay that a well's task uses, each once, in plate order.
        /// </summary>
        public Assay[] GetUsedAssays()
        {
            return Wells.SelectMany(well => well.Tasks).SelectMany(task => task.Assays).Distinct().ToArray();
        }

        public IEnumerable<Detector> GetUsedDetectors()
        {
            return new AnalysisContext(Wells).GetUsedDetectors();
        }
    }

    public class WellCollection : List<Well>
    {
    }

    public class Well
    {
        public short WellIndex { get; set; }

        public string SampleId { get; set; }

        public DetectorTaskCollection Tasks { get; set; } = new DetectorTaskCollection();

        /// <summary>
        /// Throws if the well has no task for the assay.
        /// </summary>
        public AssayTask FindAssayTask(Assay assay)
        {
            return Tasks.FindAssayTask(assay);
        }

        public IEnumerable<AssayTask> FindAssayTasks(Func<AssayTask, bool> predicate)
        {
            return Tasks.SelectMany(x => x.AssayTasks).Where(predicate);
        }
    }

    public class DetectorTaskCollection : List<DetectorTask>
    {
        /// <summary>
        /// Throws if no task uses the assay.
        /// </summary>
        public AssayTask FindAssayTask(Assay assay)
        {
            return this.SelectMany(x => x.AssayTasks).First(x => x.Assay == assay);
        }
    }

    /// <summary>
    /// What a well detects with one detector: one task per assay of the detector.
    /// </summary>
    public class DetectorTask
    {
        public Detector Detector { get; set; }

        public List<AssayTask> AssayTasks { get; set; } = new List<AssayTask>();

        public List<Assay> Assays
        {
            get { return AssayTasks.Select(x => x.Assay).ToList(); }
        }
    }

    public class AssayTask
    {
        public Assay Assay { get; set; }

        public AssayTaskType TaskType { get; set; }

        public double KnownConcentration { get; set; }

        public byte ChannelIndex
        {
            get { return Assay.ChannelIndex; }
        }
    }

    public enum AssayTaskType
    {
        Unknown,
        Standard,
        NC,
        PC,
        StdHomo,
        StdHetero,
        StdMut,
    }

    /// <summary>
    /// A gene target: one or more assays, each read on its dye's channel.
    /// </summary>
    public class Detector
    {
        public string Name { get; set; }

        public List<Assay> Assays { get; set; } = new List<Assay>();
    }

    public class Assay
    {
        public string Name { get; set; }

        public Detector Detector { get; set; }

        public Dye Dye { get; set; }

        public string DyeName
        {
            get { return Dye.Name; }
        }

        /// <summary>
        /// 0-based, the dye's 1-based channel less one.
        /// </summary>
        public byte ChannelIndex
        {
            get { return (byte)(Dye.Channel - 1); }
        }
    }

    public class Dye
    {
        public string Name { get; set; }

        /// <summary>
        /// 1-based.
        /// </summary>
        public int Channel { get; set; }
    }

    public class DyeCollection : List<Dye>
    {
        /// <summary>
        /// The dye's 1-based channel; throws for an unknown dye.
        /// </summary>
        public int GetChannelByDye(string dyeName)
        {
            return this.First(x => x.Name == dyeName).Channel;
        }
    }
}
