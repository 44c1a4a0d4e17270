/*
 * Runs the HRM stage on an experiment. For each assay setting it either analyses or checks the
 * melt region. It then rebuilds HRM results from the melt results and aligns each well's curve.
 * Difference and genotype calculation come last because both read the AlignedData produced here.
 */
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Algorithms.HRM
{
    class HRMAnalysisAlgorithm
    {
        public void Execute(Experiment exper)
        {
            var context = new HRMAnalyzeAlgorithmContext(exper);

            context.Logger.Info("HRM Melt Analysis start.");
            foreach (var set in exper.Analysis.Setting.HRMSetting.HRMAssaySettings)
            {
                if (set.Used)
                {
                    HRMMeltRegionAnalysisAlgorithm.MeltRegionAnalysis(set, exper);
                }
                else
                {
                    HRMMeltRegionAnalysisAlgorithm.CheckRegion(set, exper);
                }
            }
            var meltAssayResults = exper.Analysis.Result.MeltResult.AssayResults;
            var hrmAssayResults = exper.Analysis.Result.HRMResult.AssayResults;
            // Cleared first so a rerun does not append duplicate assay results.
            hrmAssayResults.Clear();
            for (int i = 0; i < meltAssayResults.Count(); i++)
            {
                // One HRM result is added per melt result in the same order, which lets
                // hrmAssayResults[i] pair with meltAssayResults[i].
                hrmAssayResults.Add(new HRMAssayResult(meltAssayResults[i].DetectorName, meltAssayResults[i].ChannelIndex, meltAssayResults[i].PeakThreshold));
                for (int j = 0; j < meltAssayResults[i].WcResults.Count(); j++)
                {
                    HRMWcResult hrmWcResult = new HRMAlignedAlgorithm().CalculateAlignedData(meltAssayResults[i].WcResults[j], exper);
                    hrmAssayResults[i].HRMWcResults.Add(hrmWcResult);
                }
            }
            var differenceData = new HRMDifferenceAlgorithm();
            differenceData.CalculateDifferenceData(exper);

            var hrmGeneTypeResult = new HRMGeneTypeResultAlgotithm();
            hrmGeneTypeResult.CalculateGeneTypeResult(exper);
            context.Logger.Info("HRM Melt Analysis end.");

        }
    }

}
