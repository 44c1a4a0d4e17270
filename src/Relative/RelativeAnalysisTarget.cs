/*
 * Collects and groups the qualifying well results for one gene-of-interest assay and its
 * housekeeping assays. GetWcResultEx filters the context's well results. PrepareAnaysisSamples
 * then splits them into one reference sample, kept only if it holds the goi and at least one
 * housekeeping assay, and ordinary samples grouped by sample id and then by assay. Samples are
 * built once in the constructor from the context's state at that moment. AcceptResult merges this
 * target's results into the context's list by detector name and sample id.
 */
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Algorithms.Relative
{
    public class RelativeAnalysisTarget : IRelativeAnalysisTarget
    {
        readonly RqAnalysisContext Exper;

        public Assay GoiAssay { get; private set; }

        public IEnumerable<Assay> HkgAssays { get; private set; }

        public IEnumerable<RelativeAnaysisSample> AnaysisSamples { get; private set; }

        public RqAnalysisSetting RqSetting { get; private set; }

        public RqResult RqResult { get; private set; }

        public RelativeAnalysisTarget(RqAnalysisContext exper, Assay goiAssay, IEnumerable<Assay> hkgAssays)
        {
            this.Exper = exper;
            this.GoiAssay = goiAssay;
            this.HkgAssays = hkgAssays;
            RqSetting = exper.RqSetting;
            RqResult = new RqResult();
            AnaysisSamples = PrepareAnaysisSamples();
        }

        private IEnumerable<RelativeAnaysisSample> PrepareAnaysisSamples()
        {
            List<RelativeAnaysisSample> samples = new List<RelativeAnaysisSample>();
            var ctResults = GetWcResultEx();
            string refSampleId = Exper.RqSetting.ReferenceSampleId;
            
            //获取比较组
            var stdcmpResults = ctResults.Where(x => x.Well.SampleId == refSampleId).ToList();
            if (stdcmpResults.Count() > 0)
            {
                var assaySdResults = stdcmpResults.GroupBy(x => x.Assay).ToList();
                // If the goi or every housekeeping assay is missing here, no reference sample is
                // created. Its results are still removed below, so they do not come back as an
                // ordinary sample.
                if (assaySdResults.Any(x => x.Key == this.GoiAssay) && assaySdResults.Any(x => this.HkgAssays.Contains(x.Key)))
                {
                    List<RelativeAssayData> datas = new List<RelativeAssayData>();
                    foreach (var assayGroup in assaySdResults)
                        datas.Add(new RelativeAssayData(assayGroup.Key, assayGroup.Select(x => x.WcResult).ToArray()));
                    samples.Add(new RelativeAnaysisSample(refSampleId, datas.ToArray(), true));
                }
            }

            // Removing the reference results means the reference id is never also grouped as an
            // ordinary sample.
            ctResults = ctResults.Where(x => !stdcmpResults.Contains(x)).ToList();
            if (ctResults.Count() > 0)
            {
                // Ordinary samples are added even if they lack the goi or any housekeeping assay.
                // RelativeAnalysisTargetAlg skips those later.
                var sampleSdResults = ctResults.GroupBy(x => x.Well.SampleId).ToList();
                foreach (var sampleGroup in sampleSdResults)
                {
                    List<RelativeAssayData> datas = new List<RelativeAssayData>();
                    var assaySdResults = sampleGroup.GroupBy(x => x.Assay).ToList();
                    foreach (var assayGroup in assaySdResults)
                        datas.Add(new RelativeAssayData(assayGroup.Key, assayGroup.Select(x => x.WcResult).ToArray()));
                    samples.Add(new RelativeAnaysisSample(sampleGroup.Key, datas.ToArray(), false));
                }
            }
            return samples.ToArray();
        }

        /// <summary>
        /// For each new result, the first existing entry with the same detector name and sample id
        /// is removed before the new one is appended, so a rerun replaces rather than duplicates
        /// that entry.
        /// </summary>
        public void AcceptResult()
        {
            var originSdResults = Exper.RqResult.SdResults;
            foreach(RqSdResult newResult in RqResult.SdResults)
            {
                RqSdResult originResult = originSdResults.FirstOrDefault(x => x.DetectorName == newResult.DetectorName
                    && x.SampleId == newResult.SampleId);
                if (originResult != null) originSdResults.Remove(originResult);
                originSdResults.Add(newResult);
            }
        }

        /// <summary>
        /// Keeps each well result together with its well and assay, so the results can be grouped
        /// by sample id and by assay.
        /// </summary>
        private class CtWcResultEx
        {
            public CtWcResult WcResult;
            public Assay Assay;
            public Well Well;
        }

        private List<CtWcResultEx> GetWcResultEx()
        {
            var ctResults = new List<CtWcResultEx>();
            // Results with Ct below 1.0 are dropped for every algorithm.
            foreach (var wcResult in Exper.WcResults)
            {
                //2019-10-28 计算相对
                if (wcResult.Ct < 1.0) continue;
                // The Standard algorithm also drops results whose concentration is below
                // Double.Epsilon, which means zero or negative.
                if (RqSetting.Algorithm == RqAnalysisAlgorithm.Standard)
                    if (wcResult.Concentration < Double.Epsilon)
                        continue;

                // First throws if no well has this result's index.
                var well = Exper.Wells.First(x => x.WellIndex == wcResult.WellIndex);
                if (string.IsNullOrEmpty(well.SampleId))
                    continue;

                // Only the first assay task on the result's channel is checked, and only Unknown
                // tasks count. Results on channels with other task types are excluded.
                var task = well.FindAssayTasks(x => x.ChannelIndex == wcResult.ChannelIndex).FirstOrDefault();
                if (task == null || task.TaskType != AssayTaskType.Unknown)
                    continue;
                ctResults.Add(new CtWcResultEx
                {
                    WcResult = wcResult,
                    Well = well,
                    Assay = task.Assay
                });
            }
            return ctResults.Where(x => x.Assay == GoiAssay || HkgAssays.Contains(x.Assay)).ToList();
        }
    }

}
