/*
 * Runs relative quantification for an experiment. Used detectors whose names the setting marks as
 * endogenous controls become housekeeping assays, and each remaining detector becomes a
 * RelativeAnalysisTarget paired with all of them. Only the first assay of each detector is used.
 * Each target is run through RelativeAnalysisTargetAlg, then the context's results are replaced
 * with the collected per-target results.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Algorithms.Relative
{
    public class RelativeAnalysisAlgorithm : IAnalysisAlgorithm
    {
        public void Execute(Experiment exper)
        {
            Execute(new RqAnalysisContext(exper));
        }

        public void Execute(RqAnalysisContext exper)
        {
            RelativeAnalysisTargetAlg targetAlg = new RelativeAnalysisTargetAlg();
            List<RelativeAnalysisTarget> targets = new List<RelativeAnalysisTarget>();
            var availableTarget = exper.GetUsedDetectors();
            var hkgDetectors = availableTarget.Where(x => exper.RqSetting.IsEndogenousControl(x.Name)).ToArray();
            var hkgAssays = hkgDetectors.Select(x => x.Assays[0]).ToArray();
            availableTarget = availableTarget.Where(x => !hkgDetectors.Contains(x)).ToArray();
            // With no housekeeping detector no target is built, and AcceptResult only clears the
            // previous results.
            if (hkgAssays.Count() > 0)
            {
                foreach (var detector in availableTarget)
                {
                    RelativeAnalysisTarget target = new RelativeAnalysisTarget(exper, detector.Assays[0], hkgAssays);
                    targetAlg.Execute(target);
                    targets.Add(target);
                }
            }
            AcceptResult(exper, targets);
        }
        
        void AcceptResult(RqAnalysisContext exper, IEnumerable<RelativeAnalysisTarget> targets)
        {
            // Clearing comes first, so the context keeps results from this run's targets only.
            exper.RqResult.Clear();
            foreach (var target in targets)
                exper.RqResult.SdResults.Add(target.RqResult.SdResults);
        }
    }
}
