using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Qualero.LineGene.Models
{
    public class AnalysisResult
    {
        /// <summary>
        /// Ct results of the plate's wells.
        /// </summary>
        public CtWcResultCollection WcResults { get; set; } = new CtWcResultCollection();

        /// <summary>
        /// Ct results of the virtual wells of imported standard curves.
        /// </summary>
        public CtWcResultCollection ExWcResults { get; set; } = new CtWcResultCollection();

        public List<StandardCurveResult> StandardResults { get; set; } = new List<StandardCurveResult>();

        /// <summary>
        /// Replicate-group summaries.
        /// </summary>
        public List<CtScResult> ScResults { get; set; } = new List<CtScResult>();

        public MeltResult MeltResult { get; set; } = new MeltResult();

        public HRMResult HRMResult { get; set; } = new HRMResult();

        public SnpResult SnpResult { get; set; } = new SnpResult();

        public RqResult RqResult { get; set; } = new RqResult();

        /// <summary>
        /// The result of a well and 0-based channel, or null.
        /// </summary>
        public CtWcResult GetWcResult(short wellIndex, int channelIndex)
        {
            return WcResults.FirstOrDefault(x => x.WellIndex == wellIndex && x.ChannelIndex == channelIndex);
        }

        public void ClearCtResult()
        {
            WcResults.Clear();
            ExWcResults.Clear();
            StandardResults.Clear();
            ScResults.Clear();
        }
    }

    /// <summary>
    /// The baseline-corrected Ct curve of each channel and well.
    /// </summary>
    public class CtData
    {
        /// <summary>
        /// Keyed by channel index in the upper 16 bits and well index in the lower.
        /// </summary>
        public Dictionary<int, double[]> Intensities { get; private set; } = new Dictionary<int, double[]>();

        public void SetIntensities(int channelIndex, int wellIndex, double[] intensities)
        {
            Intensities[(channelIndex << 16) + wellIndex] = intensities;
        }

        /// <summary>
        /// The curve of a 0-based channel and well, or null.
        /// </summary>
        public double[] GetIntensities(int channelIndex, short wellIndex)
        {
            double[] intensities;
            Intensities.TryGetValue((channelIndex << 16) + wellIndex, out intensities);
            return intensities;
        }

        public int GetCycleCount()
        {
            return Intensities.Count == 0 ? 0 : Intensities.Values.First().Length;
        }
    }

    public class CtWcResultCollection : List<CtWcResult>
    {
    }

    public class CtWcResult
    {
        public short WellIndex { get; set; }

        /// <summary>
        /// 0-based.
        /// </summary>
        public byte ChannelIndex { get; set; }

        /// <summary>
        /// 0 where the curve never crosses the threshold.
        /// </summary>
        public double Ct { get; set; }

        public double Concentration { get; set; }

        public FittedCurve FittedCurve { get; set; }
    }

    /// <summary>
    /// The summary of a replicate group: the standards of one concentration, or the unknowns of
    /// one sample.
    /// </summary>
    public class CtScResult
    {
        public CtScResult(string name, Assay assay, AssayTaskType taskType)
        {
            Name = name;
            Assay = assay;
            TaskType = taskType;
        }

        public string Name { get; private set; }

        public Assay Assay { get; private set; }

        public AssayTaskType TaskType { get; private set; }

        public short WellCount { get; set; }

        public double CtMean { get; set; }

        public double CtSD { get; set; }

        public double ConcentrationMean { get; set; }

        public double ConcentrationSD { get; set; }
    }

    public static class ConcentrationHelper
    {
        public static string Format(double value)
        {
            return value.ToString("G6", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Ct against log10 of the concentration, fitted through an assay's standards.
    /// </summary>
    public class StandardCurveResult
    {
        public StandardCurveResult(Assay assay)
        {
            Assay = assay;
        }

        public Assay Assay { get; private set; }

        /// <summary>
        /// The slope.
        /// </summary>
        public double Slop { get; set; }

        public double Intercept { get; set; }

        public double Correlation { get; set; }

        public double Error { get; set; }

        public short NumberOfValidStandard { get; set; }
    }

    public class FittedCurve
    {
        public FittedCurveType CurveType { get; set; }

        /// <summary>
        /// x0, k, A, D, S, v, the baseline gradient and a spare.
        /// </summary>
        public double[] Coefficients { get; set; }

        public double Efficiency { get; set; }
    }

    public enum FittedCurveType
    {
        Second = 0,
        FiveParameterLogistic = 1,
        ModifiedFiveParameterLogistic = 2,
    }

    public class MeltResult
    {
        public List<MeltAssayResult> AssayResults { get; private set; } = new List<MeltAssayResult>();

        public void Clear()
        {
            AssayResults.Clear();
        }
    }

    public class MeltAssayResult
    {
        public MeltAssayResult(string detectorName, byte channelIndex)
        {
            DetectorName = detectorName;
            ChannelIndex = channelIndex;
            PeakThreshold = -1;
            WcResults = new List<MeltWcResult>();
        }

        public string DetectorName { get; private set; }

        public byte ChannelIndex { get; private set; }

        /// <summary>
        /// The height a peak must pass to count; -1 until computed.
        /// </summary>
        public double PeakThreshold { get; set; }

        public List<MeltWcResult> WcResults { get; private set; }
    }

    public class MeltWcResult
    {
        public MeltWcResult(byte channelIndex, short wellIndex)
        {
            ChannelIndex = channelIndex;
            WellIndex = wellIndex;
        }

        public byte ChannelIndex { get; private set; }

        public short WellIndex { get; private set; }

        public double StartTemp { get; set; }

        public double EndTemp { get; set; }

        public double[] Intensities { get; set; }

        /// <summary>
        /// -dF/dT from StartTemp to EndTemp.
        /// </summary>
        public double[] Derivatives { get; set; }

        /// <summary>
        /// Tallest first.
        /// </summary>
        public MeltPeakInfo[] Peaks { get; set; }

        public byte ValidPeakCount { get; set; }
    }

    public class MeltPeakInfo
    {
        public double Temp { get; set; }

        public double Derivative { get; set; }
    }

    public class HRMResult
    {
        public List<HRMAssayResult> AssayResults { get; private set; } = new List<HRMAssayResult>();
    }

    public class HRMAssayResult
    {
        public HRMAssayResult(string detectorName, byte channelIndex, double peakThreshold)
        {
            DetectorName = detectorName;
            ChannelIndex = channelIndex;
            PeakThreshold = peakThreshold;
            HRMWcResults = new List<HRMWcResult>();
        }

        public string DetectorName { get; private set; }

        public byte ChannelIndex { get; private set; }

        public double PeakThreshold { get; private set; }

        public List<HRMWcResult> HRMWcResults { get; private set; }
    }

    public class HRMWcResult
    {
        public HRMWcResult(short wellIndex, string detectorName, byte channelIndex)
        {
            WellIndex = wellIndex;
            DetectorName = detectorName;
            ChannelIndex = channelIndex;
        }

        public short WellIndex { get; private set; }

        public string DetectorName { get; private set; }

        public byte ChannelIndex { get; private set; }

        /// <summary>
        /// The melt curve scaled from 100 before the melt to 0 after it.
        /// </summary>
        public double[] AlignedData { get; set; }

        public double[] DifferenceData { get; set; }

        public double[] TempData { get; set; }

        public SnpGenotype Genotype { get; set; }
    }

    public enum SnpGenotype
    {
        None,
        Wild,
        Mutation,
        Gray,
        Ignore,
        Homo,
        Hetero,
        Mut,
        Unknown,
    }

    public class SnpResult
    {
        public List<SnpWdResult> WdResults { get; private set; } = new List<SnpWdResult>();
    }

    public class SnpWdResult
    {
        public SnpWdResult(string detectorName, short wellIndex)
        {
            DetectorName = detectorName;
            WellIndex = wellIndex;
        }

        public string DetectorName { get; private set; }

        public short WellIndex { get; private set; }

        /// <summary>
        /// The values of the detector's two dyes.
        /// </summary>
        public double[] Data { get; set; }

        public SnpGenotype Genotype { get; set; }

        public bool IsManual { get; set; }
    }

    public class RqResult
    {
        public RqSdResultCollection SdResults { get; private set; } = new RqSdResultCollection();

        public void Clear()
        {
            SdResults.Clear();
        }
    }

    public class RqSdResultCollection : List<RqSdResult>
    {
        public void Add(IEnumerable<RqSdResult> items)
        {
            AddRange(items);
        }
    }

    /// <summary>
    /// A sample's relative quantity of one target gene.
    /// </summary>
    public class RqSdResult
    {
        public RqSdResult(string sampleId, string detectorName)
        {
            SampleId = sampleId;
            DetectorName = detectorName;
        }

        public string SampleId { get; private set; }

        public string DetectorName { get; private set; }

        public bool IsStandardComparison { get; set; }

        public double DeltaCtMean { get; set; }

        public double DeltaCtSD { get; set; }

        public double NormalizedQuantityMean { get; set; }

        public double NormalizedQuantityStdDev { get; set; }

        public double DeltaDeltaCt { get; set; }

        /// <summary>
        /// The RQ and its error bar.
        /// </summary>
        public double Avg { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }
    }

    public class QcRuleResult
    {
        public string RuleId { get; set; }

        public Assay Assay { get; set; }

        public List<int> Wells { get; set; }
    }
}
