using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Snp
{
    /// <summary>
    /// One detector under SNP analysis and its well results.
    /// </summary>
    public interface ISnpAnalyzedTarget
    {
        SnpDetectorAnalysisSetting SnpSetting { get; }

        SnpResult SnpResult { get; }
    }

    public enum SnpAnalysisReason
    {
        None,
        CycleChanged,
        SnpSettingChanged,
    }
}
