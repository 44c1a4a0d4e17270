/*
 * Holds the well collection an analysis runs over. For relative quantification it also bundles the
 * RQ setting, the well-level Ct results and the RQ result, taken either from one experiment or
 * from a study's merged experiment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    public class AnalysisContext
    {
        public readonly WellCollection Wells;

        public AnalysisContext(WellCollection wells)
        {
            Wells = wells;
        }

        /// <summary>
        /// Gets the used detectors order by name.
        /// </summary>
        public IEnumerable<Detector> GetUsedDetectors()
        {
            // Detectors are deduplicated with List.Contains, so two detectors count as the same
            // only under Detector's own equality. The distinct detectors are then ordered by name.
            List<Detector> list = new List<Detector>();
            foreach (Well well in Wells)
                foreach (DetectorTask detTask in well.Tasks)
                    if (!list.Contains(detTask.Detector)) 
                        list.Add(detTask.Detector);

            var usedDetectors = list.OrderBy(x => x.Name).ToArray();
            return usedDetectors;
        }
    }

    /// <summary>
    /// RQ分析的上下文对象
    /// </summary>
    public class RqAnalysisContext : AnalysisContext
    {
        public readonly RqAnalysisSetting RqSetting;

        public readonly CtWcResultCollection WcResults;

        public readonly RqResult RqResult;

        public RqAnalysisContext(Experiment exper)
            : base(exper.Plate.Wells)
        {
            // Rejects experiments that are not relative quantification, lack quantification
            // results or lack an RQ setting, before any field is read.
            if (exper.Properties.ExperimentType != ExperimentType.RelativeQuantification
                || !exper.HasQuanResult() || exper.Analysis == null || exper.Analysis.Setting == null || exper.Analysis.Setting.RqSetting == null)
            {
                throw new Exception("Invalid experiment.");
            }

            RqSetting = exper.Analysis.Setting.RqSetting;
            WcResults = exper.Analysis.Result.WcResults;
            RqResult = exper.Analysis.Result.RqResult;
        }

        public RqAnalysisContext(GeneStudyInfo studyInfo)
            : base(studyInfo.MergedExperiment.Wells)
        {
            RqSetting = studyInfo.RqSetting;
            WcResults = studyInfo.MergedExperiment.WcResults;
            RqResult = studyInfo.RqResult;
        }
    }
}
