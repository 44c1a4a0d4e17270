/*
 * Declares what melt analysis works on: a logger and the current target. A target is one assay on
 * one channel, with its wells and experiment type, its melt readings, its setting and its result.
 */
using System.Collections.ObjectModel;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Melt
{
    public interface IMeltAnalyzeAlgorithmContext
    {
        ILogger Logger { get; }

        IMeltAnalyzedTarget CurrentTarget { get; }
    }

    /// <summary>
    /// One assay under melt analysis.
    /// </summary>
    public interface IMeltAnalyzedTarget
    {
        Assay Assay { get; }

        byte ChannelIndex { get; }

        ExperimentType ExperimentType { get; }

        ILogger Logger { get; }

        Collection<AnalyzedWell> Wells { get; }

        /// <summary>
        /// The readings, the setting and the result have setters, so the analysis can swap them per
        /// target.
        /// </summary>
        RawFlrData[] MeltData { get; set; }

        MeltAnalysisSetting MeltSetting { get; set; }

        MeltAssayResult MeltResult { get; set; }
    }
}
