using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.Models
{
    /// <summary>
    /// One run of the instrument: plate layout, dyes, raw readings, run program, calibration,
    /// analysis settings and the results the analyses fill.
    /// </summary>
    public class Experiment
    {
        public ExperimentProperties Properties { get; set; } = new ExperimentProperties();

        public Plate Plate { get; set; } = new Plate();

        public List<Detector> Detectors { get; set; } = new List<Detector>();

        public DyeCollection Dyes { get; set; } = new DyeCollection();

        public RunProgram Program { get; set; } = new RunProgram();

        /// <summary>
        /// Every reading of the run, in the order received.
        /// </summary>
        public List<RawFlrData> RawData { get; set; } = new List<RawFlrData>();

        public Calibration Calibration { get; set; } = new Calibration();

        public GainSetting GainSetting { get; set; } = new GainSetting();

        public Analysis Analysis { get; set; } = new Analysis();

        public int GetWellCount()
        {
            return Plate.Wells.Count;
        }

        /// <summary>
        /// The number of channels held by the raw readings.
        /// </summary>
        public int GetValidChannelCount()
        {
            return RawData.Count == 0 ? 0 : RawData[0].Intensities.Length;
        }

        /// <summary>
        /// True when the raw readings hold a stage used by the Ct analysis.
        /// </summary>
        public bool HasQuanResult()
        {
            int[] usedStages = Analysis.Setting.CtSetting.UsedStages;
            return RawData.Any(x => usedStages.Contains(x.StageIndex));
        }

        /// <summary>
        /// True when the raw readings hold the stage used by the melt analysis.
        /// </summary>
        public bool HasMeltResult()
        {
            return RawData.Any(x => x.StageIndex == Analysis.Setting.MeltSetting.UsedStageIndex);
        }

        public Assay[] GetPlateUsedAssays()
        {
            return Plate.GetUsedAssays();
        }

        /// <summary>
        /// The assay on a well and 0-based channel, or null. Indices at or past the plate's well
        /// count are the virtual wells of imported standard curves.
        /// </summary>
        public Assay GetAssay(short wellIndex, byte channelIndex)
        {
            if (wellIndex < GetWellCount())
            {
                var task = Plate.Wells[wellIndex].FindAssayTasks(x => x.ChannelIndex == channelIndex).FirstOrDefault();
                return task == null ? null : task.Assay;
            }

            var imported = Analysis.Setting.StdCurveSetting.ImportedSetting;
            int exWellIndex = wellIndex - GetWellCount();
            var usedAssay = imported.UsedAssays.FirstOrDefault(u => u.ChannelIndex == channelIndex && u.ImportedAssayId >= 0
                && imported.GetImportedAssay(u) != null
                && imported.GetImportedAssay(u).Curves.Any(c => imported.GetExWellIndex(u, c) == exWellIndex));
            if (usedAssay == null)
                return null;
            return Detectors.Where(x => x.Name == usedAssay.DetectorName)
                .SelectMany(x => x.Assays).FirstOrDefault(x => x.ChannelIndex == channelIndex);
        }
    }

    public class ExperimentProperties
    {
        public ExperimentType ExperimentType { get; set; }
    }

    public enum ExperimentType
    {
        AbsoluteQuantification = 0,
        RelativeQuantification,
        Snp,
        Hrm,
        GeneScanning,
    }

    /// <summary>
    /// One reading of the plate: one intensity per channel and well, at one temperature.
    /// </summary>
    public class RawFlrData
    {
        public int StageIndex { get; set; }

        /// <summary>
        /// Block temperature in °C.
        /// </summary>
        public double Temp { get; set; }

        /// <summary>
        /// [channel][well], 0-based.
        /// </summary>
        public double[][] Intensities { get; set; }

        /// <summary>
        /// [channel][well], the readings before any correction.
        /// </summary>
        public double[][] RawIntensities { get; set; }

        public bool[] IsCalibrated { get; set; }

        public RawFlrData DeepClone()
        {
            var clone = (RawFlrData)MemberwiseClone();
            clone.Intensities = Intensities == null ? null : Intensities.Select(x => x.DeepClone()).ToArray();
            clone.RawIntensities = RawIntensities == null ? null : RawIntensities.Select(x => x.DeepClone()).ToArray();
            clone.IsCalibrated = IsCalibrated == null ? null : IsCalibrated.DeepClone();
            return clone;
        }
    }

    /// <summary>
    /// Tells which stage a received reading belongs to.
    /// </summary>
    public class FluorescenceInfo
    {
        public int Stage { get; set; }
    }

    /// <summary>
    /// The raw values of one channel as the instrument sends them, a fixed number per well.
    /// </summary>
    public class RunChannelFlr
    {
        public double[] Flrs { get; set; }
    }

    /// <summary>
    /// A study over several experiments, merged into one set of wells and Ct results.
    /// </summary>
    public class GeneStudyInfo
    {
        public MergedExperiment MergedExperiment { get; set; } = new MergedExperiment();

        public RqAnalysisSetting RqSetting { get; set; } = new RqAnalysisSetting();

        public RqResult RqResult { get; set; } = new RqResult();
    }

    public class MergedExperiment
    {
        public WellCollection Wells { get; set; } = new WellCollection();

        public CtWcResultCollection WcResults { get; set; } = new CtWcResultCollection();
    }
}
