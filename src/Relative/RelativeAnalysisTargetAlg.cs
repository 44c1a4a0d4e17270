/*
 * Computes one target's per-sample results in two passes. The first pass builds the native setting
 * and calls CalculateSample for each sample that holds the goi and at least one other assay. It
 * stores each middle result by sample and adds an RqSdResult with the mean and SD as delta-Ct or
 * normalized quantity values. If a reference sample exists, the second pass calls CalculateRQ for
 * each computed sample against the reference buffer and fills RQ, min and max, plus delta-delta-Ct
 * when that algorithm is used. The middleResults field links the two passes and is cleared at the
 * end, so one instance cannot run two Execute calls at once.
 */
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Algorithms.Relative
{
    public class RelativeAnalysisTargetAlg
    {
        public void Execute(IRelativeAnalysisTarget target)
        {
            middleResults = new Dictionary<RelativeAnaysisSample, Alg03RQ.MiddleResult>();
            // Alg is 1 for DeltaCt and 2 otherwise. ErrBarKind is 2 when a positive standard
            // deviation count is set, and 1, meaning a confidence level is used, otherwise.
            Alg03RQ.RqSetting setting = new Alg03RQ.RqSetting
            {
                Alg = target.RqSetting.Algorithm == RqAnalysisAlgorithm.DeltaCt ? 1 : 2,
                TubeKind = 2,
                ErrBarKind = target.RqSetting.StandardDeviations > 0 ? 2 : 1,
                ConfidenceLevel = 0,
                StandardDeviations = target.RqSetting.StandardDeviations
            };
            if (setting.ErrBarKind == 1)
            {
                var confidenceLevels = new double[] { 95, 97, 99, 99.5, 99.7, 99.9 };
                // The confidence level is passed as its index in this list, so 99 becomes 2. Any
                // value not exactly in the list throws.
                setting.ConfidenceLevel = Array.IndexOf(confidenceLevels, target.RqSetting.ConfidenceLevel);
                if (setting.ConfidenceLevel == -1)
                    throw new Exception("ConfidenceLevel is wrong (" + target.RqSetting.ConfidenceLevel + ")");
            }
            var referenceSample = target.AnaysisSamples.FirstOrDefault(x => x.IsStandardComparison);
            foreach (var anaysisSample in target.AnaysisSamples)
            {
                var goi = anaysisSample.Datas.FirstOrDefault(x => x.Assay == target.GoiAssay);
                // Samples hold only goi and housekeeping assays, so every other entry here is a
                // housekeeping assay.
                var hkgs = anaysisSample.Datas.Where(x => x != goi).ToList();
                if (goi == null || hkgs.Count() == 0)
                {
                    continue;
                }
                var middleResult = Alg03RQ.CalculateSample(setting, goi, hkgs);
                middleResults.Add(anaysisSample, middleResult);

                RqSdResult result = new RqSdResult(anaysisSample.SampleId, target.GoiAssay.Detector.Name)
                {
                    IsStandardComparison = anaysisSample.IsStandardComparison
                };
                if (target.RqSetting.Algorithm == RqAnalysisAlgorithm.DeltaCt)
                {
                    result.DeltaCtMean = middleResult.Mean;
                    result.DeltaCtSD = middleResult.SD;
                }
                else
                {
                    result.NormalizedQuantityMean = middleResult.Mean;
                    result.NormalizedQuantityStdDev = middleResult.SD;
                }
                target.RqResult.SdResults.Add(result);
            }
            // Without a reference sample only the mean and SD results are kept, and RQ fields are
            // left unset.
            if (referenceSample == null) return;
            // The reference sample is only created when it holds the goi and a housekeeping assay,
            // so the first pass always stored a result for it.
            var referenceResult = middleResults[referenceSample];
            foreach (var sample in target.AnaysisSamples)
            {
                if (!middleResults.ContainsKey(sample))
                    continue;
                var middleResult = Alg03RQ.CalculateRQ(middleResults[sample].Data, referenceResult.Data);
                // Matches by sample id, so the reference sample's own row also gets an RQ computed
                // against itself.
                var result = target.RqResult.SdResults.First(x => x.SampleId == sample.SampleId);
                if (target.RqSetting.Algorithm == RqAnalysisAlgorithm.DeltaCt)
                {
                    result.DeltaDeltaCt = middleResult.DeltaDeltaCt;
                }
                result.Avg = middleResult.RQ;
                result.Max = middleResult.RQMax;
                result.Min = middleResult.RQMin;
            }
            middleResults.Clear();
            middleResults = null;
        }

        Dictionary<RelativeAnaysisSample, Alg03RQ.MiddleResult> middleResults = null;
    }
}
