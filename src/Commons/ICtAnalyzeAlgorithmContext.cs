using System.Collections.Generic;
using System.Collections.ObjectModel;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public interface ICtAnalyzeAlgorithmContext
    {
        Experiment Exper { get; }

        ILogger Logger { get; }

        ICtAnalyzedTarget CurrentTarget { get; }

        Dictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults { get; }
    }

    /// <summary>
    /// One assay under Ct analysis: its wells, their intensities keyed by well index, its
    /// settings and its standard curve.
    /// </summary>
    public interface ICtAnalyzedTarget
    {
        Assay Assay { get; }

        byte ChannelIndex { get; }

        string AlgorithmName { get; }

        ILogger Logger { get; }

        Collection<AnalyzedWell> Wells { get; }

        Dictionary<int, double[]> QuanIntensities { get; }

        Dictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults { get; }

        CtAssayAnalysisSetting CtSetting { get; set; }

        StandardCurveResult StdCurveResult { get; }

        StandardCurveSetting StdCurveSetting { get; }
    }
}
