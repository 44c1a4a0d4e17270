using System;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// An analysis that fills the experiment's results.
    /// </summary>
    public interface IAnalysisAlgorithm
    {
        void Execute(Experiment exper);
    }

    public interface IAnalysisAlgorithmManager
    {
        /// <summary>
        /// The analysis to run for a reason.
        /// </summary>
        IAnalysisAlgorithm GetAlgorithm(AnalysisReason reason);

        IAnalysisAlgorithm GetCtAlgorithm(string algorithmName);

        void RegistryCtAlgorithm(CtAnalysisAlgInfo algInfo, Func<CtAnalysisAlgInfo, IAnalysisAlgorithm> algorithmProvider);
    }

    public interface IAnalysisAlgorithmManagerEx : IAnalysisAlgorithmManager
    {
        CtAnalysisAlgInfo[] GetCtAlgorithmInfos();
    }

    /// <summary>
    /// Turns a channel's raw values into one intensity per well.
    /// </summary>
    public interface IRunAlgorithm
    {
        double[] Execute(RunChannelFlr channelFlr);
    }

    /// <summary>
    /// Why an analysis runs: a changed setting reruns only what depends on it.
    /// </summary>
    public enum AnalysisReason
    {
        /// <summary>
        /// The full analysis.
        /// </summary>
        Normal = 0,
        MeltThresholdChanged,
        PrePostMeltRegionChanged,
        SnpCycleChanged,
        SnpSettingChanged,
    }

    /// <summary>
    /// A Ct algorithm's name and what a user may edit with it.
    /// </summary>
    public class CtAnalysisAlgInfo
    {
        public CtAnalysisAlgInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string LocalizedName { get; set; }

        public bool CanEditBaseline { get; set; }

        public bool CanEditThreshold { get; set; }
    }

    public interface IFlrCurve
    {
        int BeginX { get; }

        int Count();

        System.Collections.Generic.IList<IFlrCurveData> Points();
    }

    public interface IFlrCurveData
    {
    }

    public interface IFittedCurveFunction
    {
        double GetY(double x);
    }
}
