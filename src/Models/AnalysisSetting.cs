using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Models
{
    /// <summary>
    /// An experiment's analysis settings, calibrated Ct curves and results.
    /// </summary>
    public class Analysis
    {
        public AnalysisSetting Setting { get; set; } = new AnalysisSetting();

        public AnalysisResult Result { get; set; } = new AnalysisResult();

        public CtData CtData { get; set; } = new CtData();
    }

    public class AnalysisSetting
    {
        public CtAnalysisSetting CtSetting { get; set; } = new CtAnalysisSetting();

        public StandardCurveSetting StdCurveSetting { get; set; } = new StandardCurveSetting();

        public MeltAnalysisSetting MeltSetting { get; set; } = new MeltAnalysisSetting();

        public HRMAnalysisSetting HRMSetting { get; set; } = new HRMAnalysisSetting();

        public SnpAnalysisSetting SnpSetting { get; set; } = new SnpAnalysisSetting();

        public RqAnalysisSetting RqSetting { get; set; } = new RqAnalysisSetting();
    }

    public class CtAnalysisSetting
    {
        /// <summary>
        /// One of the names registered with the algorithm manager.
        /// </summary>
        public string AlgorithmName { get; set; } = "Default";

        public bool IsSCurveFittingEnabled { get; set; }

        /// <summary>
        /// The stage indices whose readings are quantified.
        /// </summary>
        public int[] UsedStages { get; set; } = new int[0];

        public CtAssayAnalysisSettingCollection AssaySettings { get; set; } = new CtAssayAnalysisSettingCollection();
    }

    public class CtAssayAnalysisSettingCollection : List<CtAssayAnalysisSetting>
    {
        /// <summary>
        /// The setting of the assay's detector and channel, or null.
        /// </summary>
        public CtAssayAnalysisSetting Find(Assay assay, ExperimentType experimentType)
        {
            return this.FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
        }

        public CtAssayAnalysisSettingCollection DeepClone()
        {
            var clone = new CtAssayAnalysisSettingCollection();
            clone.AddRange(this.Select(x => x.DeepClone()));
            return clone;
        }
    }

    public class CtAssayAnalysisSetting
    {
        public CtAssayAnalysisSetting(Assay assay)
        {
            DetectorName = assay.Detector.Name;
            ChannelIndex = assay.ChannelIndex;
            WellSettings = new WellBaselineSettingCollection();
        }

        public string DetectorName { get; private set; }

        public byte ChannelIndex { get; private set; }

        public bool AutomaticBaseline { get; set; }

        public bool AutomaticThreshold { get; set; }

        public double Threshold { get; set; }

        public WellBaselineSettingCollection WellSettings { get; set; }

        public CtAssayAnalysisSetting DeepClone()
        {
            var clone = (CtAssayAnalysisSetting)MemberwiseClone();
            clone.WellSettings = new WellBaselineSettingCollection();
            clone.WellSettings.AddRange(WellSettings.Select(x => x.DeepClone()));
            return clone;
        }
    }

    public class WellBaselineSettingCollection : List<WellBaselineSetting>
    {
        public WellBaselineSetting Find(short wellIndex)
        {
            return this.FirstOrDefault(x => x.WellIndex == wellIndex);
        }
    }

    public class WellBaselineSetting
    {
        public short WellIndex { get; set; }

        public bool UseDetectorSetting { get; set; }

        public bool AutomaticBaseline { get; set; }

        /// <summary>
        /// 1-based first baseline cycle; 0 when none is set.
        /// </summary>
        public int BaselineStart { get; set; }

        /// <summary>
        /// 1-based last baseline cycle; 0 takes cycles 3 to 5.
        /// </summary>
        public int BaselineEnd { get; set; }

        public WellBaselineSetting DeepClone()
        {
            return (WellBaselineSetting)MemberwiseClone();
        }
    }

    public class StandardCurveSetting
    {
        public bool IsUsedImportedSetting { get; set; }

        public ImportedStdCurveSetting ImportedSetting { get; set; } = new ImportedStdCurveSetting();
    }

    /// <summary>
    /// Standard curves taken from another experiment. Their curves are analysed as virtual wells
    /// numbered from the plate's well count, one per used assay and curve, in the order of
    /// UsedAssays.
    /// </summary>
    public class ImportedStdCurveSetting
    {
        public ImportedStdCurveAssayCollection ImportedAssays { get; set; } = new ImportedStdCurveAssayCollection();

        public ImportedStdCurveUsedAssayCollection UsedAssays { get; set; } = new ImportedStdCurveUsedAssayCollection();

        public ImportedStdCurveAssay GetImportedAssay(ImportedStdCurveUsedAssay usedAssay)
        {
            return ImportedAssays.FirstOrDefault(x => x.AssayId == usedAssay.ImportedAssayId);
        }

        /// <summary>
        /// The curve's offset among the curves of all used assays, or -1.
        /// </summary>
        public int GetExWellIndex(ImportedStdCurveUsedAssay usedAssay, ImportedStdCurveItem curve)
        {
            int offset = 0;
            foreach (var used in UsedAssays)
            {
                var imported = used.ImportedAssayId >= 0 ? GetImportedAssay(used) : null;
                if (imported == null)
                    continue;
                if (used == usedAssay)
                {
                    int index = imported.Curves.IndexOf(curve);
                    return index < 0 ? -1 : offset + index;
                }
                offset += imported.Curves.Count;
            }
            return -1;
        }

        /// <summary>
        /// The curve at an offset given by GetExWellIndex, or null.
        /// </summary>
        public ImportedStdCurveItem GetImportedStdCurve(int exWellIndex)
        {
            var curves = UsedAssays.Where(x => x.ImportedAssayId >= 0)
                .Select(x => GetImportedAssay(x)).Where(x => x != null).SelectMany(x => x.Curves);
            return curves.ElementAtOrDefault(exWellIndex);
        }
    }

    public class ImportedStdCurveAssayCollection : List<ImportedStdCurveAssay>
    {
    }

    public class ImportedStdCurveAssay
    {
        /// <summary>
        /// 1-based.
        /// </summary>
        public short AssayId { get; set; }

        public string DetectorName { get; set; }

        public string DyeName { get; set; }

        public string AssayName { get; set; }

        public List<ImportedStdCurveItem> Curves { get; set; } = new List<ImportedStdCurveItem>();
    }

    /// <summary>
    /// One standard well of the source experiment: its calibrated readings and baseline.
    /// </summary>
    public class ImportedStdCurveItem
    {
        public double Concentration { get; set; }

        public double[] Intensities { get; set; }

        public short BaselineStart { get; set; }

        public short BaselineEnd { get; set; }

        public double BaselineGradient { get; set; }
    }

    public class ImportedStdCurveUsedAssayCollection : List<ImportedStdCurveUsedAssay>
    {
        public ImportedStdCurveUsedAssay Find(Assay assay)
        {
            return Find(assay.Detector.Name, assay.ChannelIndex);
        }

        public ImportedStdCurveUsedAssay Find(string detectorName, byte channelIndex)
        {
            return this.FirstOrDefault(x => x.DetectorName == detectorName && x.ChannelIndex == channelIndex);
        }

        public ImportedStdCurveUsedAssayCollection DeepClone()
        {
            var clone = new ImportedStdCurveUsedAssayCollection();
            clone.AddRange(this.Select(x => x.DeepClone()));
            return clone;
        }
    }

    /// <summary>
    /// A plate assay and the imported assay whose curves it uses.
    /// </summary>
    public class ImportedStdCurveUsedAssay
    {
        public string DetectorName { get; set; }

        public byte ChannelIndex { get; set; }

        public string AssayName { get; set; }

        /// <summary>
        /// The AssayId of the imported assay; -1 for none.
        /// </summary>
        public int ImportedAssayId { get; set; } = -1;

        public ImportedStdCurveUsedAssay DeepClone()
        {
            return (ImportedStdCurveUsedAssay)MemberwiseClone();
        }
    }

    public class MeltAnalysisSetting
    {
        /// <summary>
        /// The stage index of the melt readings; -1 for none.
        /// </summary>
        public int UsedStageIndex { get; set; } = -1;

        public MeltAssayAnalysisSettingCollection AssaySettings { get; set; } = new MeltAssayAnalysisSettingCollection();
    }

    public class MeltAssayAnalysisSettingCollection : List<MeltAssayAnalysisSetting>
    {
        /// <summary>
        /// The setting of the assay's detector and channel, or null.
        /// </summary>
        public MeltAssayAnalysisSetting Find(Assay assay, ExperimentType experimentType)
        {
            return this.FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
        }

        public MeltAssayAnalysisSettingCollection DeepClone()
        {
            var clone = new MeltAssayAnalysisSettingCollection();
            clone.AddRange(this.Select(x => x.DeepClone()));
            return clone;
        }
    }

    /// <summary>
    /// The peak filter of the melt curve fit.
    /// </summary>
    public class MeltAssayAnalysisSetting
    {
        public MeltAssayAnalysisSetting(Assay assay)
        {
            DetectorName = assay.Detector.Name;
            ChannelIndex = assay.ChannelIndex;
        }

        public string DetectorName { get; private set; }

        public byte ChannelIndex { get; private set; }

        public bool Used { get; set; }

        public double MinTm { get; set; }

        public double MaxWidth { get; set; }

        public double MinWidth { get; set; }

        public double PeakSpace { get; set; }

        public double PeakCloseFactor { get; set; }

        public MeltAssayAnalysisSetting DeepClone()
        {
            return (MeltAssayAnalysisSetting)MemberwiseClone();
        }
    }

    public class HRMAnalysisSetting
    {
        /// <summary>
        /// The well whose aligned curve the difference curves are taken against.
        /// </summary>
        public short ReferenceWellIndex { get; set; }

        public HRMAssayAnalysisSettingCollection HRMAssaySettings { get; set; } = new HRMAssayAnalysisSettingCollection();
    }

    public class HRMAssayAnalysisSettingCollection : List<HRMAssayAnalysisSetting>
    {
        public HRMAssayAnalysisSettingCollection DeepClone()
        {
            var clone = new HRMAssayAnalysisSettingCollection();
            clone.AddRange(this.Select(x => x.DeepClone()));
            return clone;
        }
    }

    /// <summary>
    /// The pre- and post-melt regions (°C) of an assay's HRM analysis.
    /// </summary>
    public class HRMAssayAnalysisSetting
    {
        public HRMAssayAnalysisSetting(Assay assay)
        {
            Assay = assay;
            DetectorName = assay.Detector.Name;
            ChannelIndex = assay.ChannelIndex;
        }

        public Assay Assay { get; private set; }

        public string DetectorName { get; private set; }

        public byte ChannelIndex { get; private set; }

        public bool Used { get; set; }

        public double PreMeltStart { get; set; }

        public double PreMeltStop { get; set; }

        public double PostMeltStart { get; set; }

        public double PostMeltStop { get; set; }

        public HRMAssayAnalysisSetting DeepClone()
        {
            return (HRMAssayAnalysisSetting)MemberwiseClone();
        }
    }

    public class SnpAnalysisSetting
    {
        public SnpDetectorAnalysisSettingCollection DetectorSettings { get; set; } = new SnpDetectorAnalysisSettingCollection();

        public SnpDetectorAnalysisSetting FindSetting(string detectorName)
        {
            return DetectorSettings.FirstOrDefault(x => x.DetectorName == detectorName);
        }
    }

    public class SnpDetectorAnalysisSettingCollection : List<SnpDetectorAnalysisSetting>
    {
        public SnpDetectorAnalysisSettingCollection DeepClone()
        {
            var clone = new SnpDetectorAnalysisSettingCollection();
            clone.AddRange(this.Select(x => x.DeepClone()));
            return clone;
        }
    }

    public class SnpDetectorAnalysisSetting
    {
        public string DetectorName { get; set; }

        public SnpAnalysisDataKind DataKind { get; set; }

        /// <summary>
        /// 0-based cycle of the end-point fluorescence.
        /// </summary>
        public int CycleIndex { get; set; }

        public bool IsKeepManualCalls { get; set; }

        /// <summary>
        /// Ct thresholds of the two dyes; both 0 for automatic.
        /// </summary>
        public double XCtThreshold { get; set; }

        public double YCtThreshold { get; set; }

        public SnpDetectorAnalysisSetting DeepClone()
        {
            return (SnpDetectorAnalysisSetting)MemberwiseClone();
        }
    }

    public enum SnpAnalysisDataKind
    {
        Derivative,
        Fluorescence,
        Ct,
    }

    public class RqAnalysisSetting
    {
        public RqAnalysisAlgorithm Algorithm { get; set; }

        /// <summary>
        /// The sample the others are compared with.
        /// </summary>
        public string ReferenceSampleId { get; set; }

        /// <summary>
        /// The names of the reference (housekeeping) gene detectors.
        /// </summary>
        public List<string> EndogenousControls { get; set; } = new List<string>();

        /// <summary>
        /// The number of SDs of the RQ error bars; 0 uses ConfidenceLevel.
        /// </summary>
        public int StandardDeviations { get; set; }

        /// <summary>
        /// Percent: 95, 97, 99, 99.5, 99.7 or 99.9.
        /// </summary>
        public double ConfidenceLevel { get; set; }

        public bool IsEndogenousControl(string detectorName)
        {
            return EndogenousControls.Contains(detectorName);
        }
    }

    public enum RqAnalysisAlgorithm
    {
        DeltaCt,
        Standard,
    }

    public class QcSetting
    {
        public List<QcRule> Rules { get; set; } = new List<QcRule>();
    }

    public class QcRule
    {
        /// <summary>
        /// One of KnownQcRules.
        /// </summary>
        public string RuleId { get; set; }

        public bool IsUsed { get; set; }

        /// <summary>
        /// The rule's Ct limit.
        /// </summary>
        public double Value { get; set; }
    }

    public static class KnownQcRules
    {
        public const string NcAmp = "NcAmp";
        public const string PcNoAmp = "PcNoAmp";
        public const string UnkNoAmp = "UnkNoAmp";
        public const string StdNoAmp = "StdNoAmp";
    }
}
