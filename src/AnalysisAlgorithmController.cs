/*
 * Runs the analysis algorithms for an experiment, chosen by the reason given at construction.
 * Execute turns each specific reason into a narrow rerun: an SNP pass with a matching sub-reason,
 * a melt peak count followed by HRM for HRM experiments, or HRM alone. Any other reason falls
 * through to ExecuteNormal. ExecuteNormal runs the quantification chain when the experiment has
 * quantification results and the melt chain when it has melt results, so an experiment with both
 * gets both, in that order. Every algorithm works on the experiment passed in and returns nothing.
 */
using Qualero.LineGene.Algorithms.Melt;
using Qualero.LineGene.Algorithms.Relative;
using Qualero.LineGene.Algorithms.Snp;
using Qualero.LineGene.Algorithms.HRM;

namespace Qualero.LineGene.Algorithms
{
    class AnalysisAlgorithmController : IAnalysisAlgorithm
    {
        /// <summary>
        /// Fixed at construction, so every Execute call on this instance takes the same branch.
        /// </summary>
        public readonly AnalysisReason Reason;

        public AnalysisAlgorithmController(AnalysisReason reason)
        {
            Reason = reason;
        }

        public void Execute(Models.Experiment exper)
        {
            // Each specific reason reruns only the algorithms tied to that change, and none of the
            // ExecuteNormal chains run for it.
            if (Reason == AnalysisReason.SnpCycleChanged)
            {
                var snpAlg = new SnpAnalysisAlgorithm { AnalysisReason = SnpAnalysisReason.CycleChanged };
                snpAlg.Execute(exper);
            }
            else if (Reason == AnalysisReason.SnpSettingChanged)
            {
                var snpAlg = new SnpAnalysisAlgorithm { AnalysisReason = SnpAnalysisReason.SnpSettingChanged };
                snpAlg.Execute(exper);
            }
            else if (Reason == AnalysisReason.MeltThresholdChanged)
            {
                new MeltPeakCountAlgorithm().Execute(exper);
                // HRM算法还依赖于 MeltPeakCount
                if (exper.Properties.ExperimentType == Models.ExperimentType.Hrm)
                {
                    new HRMAnalysisAlgorithm().Execute(exper);
                }
            }
            else if(Reason == AnalysisReason.PrePostMeltRegionChanged)
            {
                // HRM runs here without a check of the experiment type, unlike the melt-threshold
                // branch.
                new HRMAnalysisAlgorithm().Execute(exper);
            }
            else
            {
                // Every reason not matched above takes the full pass.
                ExecuteNormal(exper);
            }
        }


        private void ExecuteNormal(Models.Experiment exper)
        {
            // The Ct algorithm is looked up by the name stored in the experiment's Ct settings. It
            // runs before the relative or SNP pass of the same experiment.
            if (exper.HasQuanResult())
            {
                // 计算CT值
                var ctAlg = AlgorithmManager.Analysis.GetCtAlgorithm(exper.Analysis.Setting.CtSetting.AlgorithmName);
                ctAlg.Execute(exper);

                if (exper.Properties.ExperimentType == Models.ExperimentType.RelativeQuantification)
                {
                    var relativeAlg = new RelativeAnalysisAlgorithm();
                    relativeAlg.Execute(exper);
                }
                else if (exper.Properties.ExperimentType == Models.ExperimentType.Snp)
                {
                    var snpAlg = new SnpAnalysisAlgorithm();
                    snpAlg.Execute(exper);
                }
            }

            if (exper.HasMeltResult())
            {
                // The general melt pass runs for every experiment with melt results, and the SNP
                // and HRM melt passes follow only for their own experiment type.
                var meltAlg = new MeltAnalysisAlgorithm();
                meltAlg.Execute(exper);

                if (exper.Properties.ExperimentType == Models.ExperimentType.Snp)
                {
                    var snpAlg = new SnpMeltAnalysisAlgorithm();
                    snpAlg.Execute(exper);
                }

                if (exper.Properties.ExperimentType == Models.ExperimentType.Hrm)
                {
                    var hrmAlg = new HRMAnalysisAlgorithm();
                    hrmAlg.Execute(exper);
                }
            }
        }


        private static int index = 0;
    }
}
