/*
 * Builds replicate summaries (CtScResult) for one assay from an experiment's per-well results and
 * appends them to exper.Analysis.Result.ScResults, which is not cleared here. Wells are first
 * paired with their task for the assay. Standards are grouped by known concentration, or, when
 * imported standard curves are in use, built from the imported curves' external wells. Unknowns
 * are grouped by sample id. Each group's well results go through the second Calculate overload,
 * which fills in mean and sample standard deviation of Ct and concentration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    public static class CtScResultHelper
    {
        public static void Calculate(Experiment exper, Assay assay)
        {
            // Only well/channel results mapped to this assay count, and wells without such a
            // result are dropped before the task lookup.
            var wcResults = exper.Analysis.Result.WcResults.Where(x => exper.GetAssay(x.WellIndex, x.ChannelIndex) == assay).ToArray();
            var well2Tasks = exper.Plate.Wells.Select(x => new Well2AssayTask { Well = x })
                .Where(x => wcResults.Any(r => r.WellIndex == x.Well.WellIndex)).ToArray();
            foreach (var item in well2Tasks)
            {
                // The task is found through the well's task for assay.Detector; wells with no
                // matching detector task or assay task are dropped just below.
                var detTask = item.Well.Tasks.FirstOrDefault(x => x.Detector == assay.Detector);
                if (detTask != null)
                {
                    item.Task = detTask.AssayTasks.FirstOrDefault(x => x.Assay == assay);
                }
            }
            well2Tasks = well2Tasks.Where(x => x.Task != null).ToArray();

            if (exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting)
            {// use "imported" std curves
                var used = exper.Analysis.Setting.StdCurveSetting.ImportedSetting.UsedAssays.Find(assay);
                // With imported settings on but no used entry, or a negative ImportedAssayId, no
                // standard results are produced for this assay.
                if (used != null && used.ImportedAssayId >= 0)
                {
                    var exWcResults = exper.Analysis.Result.ExWcResults.Where(x => exper.GetAssay(x.WellIndex, x.ChannelIndex) == assay).ToArray();
                    var impWellGroups = exper.Analysis.Setting.StdCurveSetting.ImportedSetting.GetImportedAssay(used)
                        .Curves.GroupBy(x => x.Concentration).ToArray();
                    foreach (var wellGroup in impWellGroups)
                    {
                        var wcResultList = new List<CtWcResult>();
                        var item = wellGroup.First();
                        var result = new CtScResult(ConcentrationHelper.Format(item.Concentration), assay, AssayTaskType.Standard);
                        foreach (var imp in wellGroup)
                        {
                            // Imported wells are numbered after the plate's own wells, so the
                            // index is offset by exper.GetWellCount() to look up ExWcResults;
                            // imported wells with no result are skipped.
                            var exWellIndex = exper.Analysis.Setting.StdCurveSetting.ImportedSetting.GetExWellIndex(used, imp) + exper.GetWellCount();
                            var wc = exWcResults.FirstOrDefault(x => x.WellIndex == exWellIndex);
                            if (wc != null)
                                wcResultList.Add(wc);
                        }
                        Calculate(result, wcResultList.ToArray());
                        exper.Analysis.Result.ScResults.Add(result);
                    }
                }
            }
            else
            {
                // Standard wells are grouped by exact KnownConcentration, and each group is named
                // by the formatted concentration.
                var stdGroups = well2Tasks.Where(x => x.Task.TaskType == AssayTaskType.Standard).GroupBy(x => x.Task.KnownConcentration).ToArray();
                foreach (var wellGroup in stdGroups)
                {
                    var item = wellGroup.First();
                    var result = new CtScResult(ConcentrationHelper.Format(item.Task.KnownConcentration), assay, item.Task.TaskType);
                    var wcResultList = wcResults.Where(x => wellGroup.Any(y => y.Well.WellIndex == x.WellIndex));
                    Calculate(result, wcResultList.ToArray());
                    exper.Analysis.Result.ScResults.Add(result);
                }
            }

            // Unknown wells with a null or empty SampleId get no summary; the rest are grouped by
            // sample id, so replicates share one result.
            var unknownGroups = well2Tasks.Where(x => x.Task.TaskType == AssayTaskType.Unknown
                && !String.IsNullOrEmpty(x.Well.SampleId)).GroupBy(x => x.Well.SampleId).ToArray();
            foreach (var wellGroup in unknownGroups)
            {
                var item = wellGroup.First();
                var result = new CtScResult(item.Well.SampleId, assay, item.Task.TaskType);
                var wcResultList = wcResults.Where(x => wellGroup.Any(y => y.Well.WellIndex == x.WellIndex));
                Calculate(result, wcResultList.ToArray());
                exper.Analysis.Result.ScResults.Add(result);
            }
        }

        /// <summary>
        /// Resets all four statistics, then keeps only results with Ct above 0, so wells without a
        /// Ct neither count in WellCount nor affect the means. With none left everything stays 0.
        /// With one left the means are set and both SDs stay 0, since the n-1 divisor would be
        /// zero.
        /// </summary>
        public static void Calculate(CtScResult result, CtWcResult[] wdResults)
        {
            result.CtMean = 0;
            result.CtSD = 0;
            result.ConcentrationMean = 0;
            result.ConcentrationSD = 0;

            wdResults = wdResults.Where(x => x.Ct > 0).ToArray();
            result.WellCount = (short)wdResults.Count();

            if (wdResults.Length == 0)
                return;

            result.CtMean = wdResults.Average(x => x.Ct);
            result.ConcentrationMean = wdResults.Average(x => x.Concentration);
            if (wdResults.Length < 2)
                return;
            // Example: Cts 20 and 22 give mean 21 and SD sqrt((1+1)/1) ≈ 1.414.
            result.CtSD = Math.Sqrt(wdResults.Sum(x => Math.Pow(x.Ct - result.CtMean, 2)) / (wdResults.Length - 1));
            result.ConcentrationSD = Math.Sqrt(wdResults.Sum(x => Math.Pow(x.Concentration - result.ConcentrationMean, 2)) / (wdResults.Length - 1));
        }

        /// <summary>
        /// Pairs a plate well with its task for the current assay; Task stays null until a match is
        /// found.
        /// </summary>
        class Well2AssayTask
        {
            public Well Well;
            public AssayTask Task;
        }
    }
}
