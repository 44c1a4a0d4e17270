/*
 * Assigns an SNP genotype to each HRM well curve. It takes the first plate well marked as a
 * homozygous, heterozygous or mutant standard for the same assay and correlates the curve with
 * each standard's aligned curve. The genotype of the best correlation is set only when that
 * correlation exceeds 0.97; otherwise the well stays Unknown. corrcoef computes a Pearson
 * coefficient with an absolute numerator.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.HRM
{
    class HRMGeneTypeResultAlgotithm
    {
        /// <summary>
        /// Minimum correlation a best match must exceed before a genotype is assigned.
        /// </summary>
        public static readonly double corref_thredhold = 0.97;
        public void CalculateGeneTypeResult(Experiment exper)
        {
            var tasktype = new[] { AssayTaskType.StdHomo, AssayTaskType.StdHetero, AssayTaskType.StdMut };
            SnpGenotype[] types = new[] { SnpGenotype.Homo, SnpGenotype.Hetero, SnpGenotype.Mut };

            foreach (var ares in exper.Analysis.Result.HRMResult.AssayResults)
            {
                foreach (var wcResult in ares.HRMWcResults)
                {
                    // The well's first assay task on this channel decides which assay's standards
                    // are searched.
                    var assayTask = exper.Plate.Wells[wcResult.WellIndex].FindAssayTasks(x => x.ChannelIndex == wcResult.ChannelIndex).FirstOrDefault();
                    var calPointCount = wcResult.AlignedData.Count();
                    wcResult.Genotype = SnpGenotype.Unknown;
                    // Rows follow the order of tasktype and types, so row i holds the standard for
                    // types[i].
                    var stdData = new double[][] {
                        new double[calPointCount],
                        new double[calPointCount],
                        new double[calPointCount] };
                    for (int i = 0; i < tasktype.Count(); i++)
                    {
                        // First well holding this standard type for the assay; a standard well is
                        // also compared against itself, giving a correlation of 1.
                        var stdWell = exper.Plate.Wells.Where(x => x.FindAssayTasks(t => t.Assay == assayTask.Assay && t.TaskType == tasktype[i]).Any()).FirstOrDefault();
                        if (stdWell != null)
                        {
                            var stdResults = ares.HRMWcResults.Where(stdResult => stdResult.WellIndex == stdWell.WellIndex).Select(stdResult => stdResult.AlignedData);
                            for (int j = 0; j < wcResult.AlignedData.Count() - 1; j++)
                            {
                                if (stdResults.Count() > 0)
                                {
                                    stdData[i][j] = stdResults.First()[j];
                                }
                                else
                                {
                                    // A standard well that has no HRM result in this assay is
                                    // filled with 1s, leaving the final point 0.
                                    stdData[i][j] = 1;
                                }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < wcResult.AlignedData.Count() - 1; j++)
                            {
                                stdData[i][j] = 1;
                            }
                        }
                    }
                    var correlations = new double[3];
                    for (int i = 0; i < tasktype.Count(); i++)
                    {
                        correlations[i] = corrcoef(wcResult.AlignedData, stdData[i]);
                    }
                    // Only the maximum may set a genotype; on a tie the later type wins. For
                    // example, 0.95, 0.99 and 0.98 give Hetero, while a maximum of 0.96 leaves
                    // Unknown.
                    for (int i = 0; i < correlations.Count(); i++)
                    {
                        if (correlations[i] == correlations.Max()) { if (correlations[i] > corref_thredhold) wcResult.Genotype = types[i]; };
                    }
                }
            }
        }
        /// <summary>
        /// 相关系数
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static double corrcoef(double[] x, double[] y)
        {
            // Both arrays are walked over x.Length, so y needs at least as many points as x.
            double average_x = x.Average();
            double average_y = y.Average();
            double corrcoef_molecular = 0;
            double corrcoef_denominator_x = 0, corrcoef_denominator_y = 0, corrcoef = 0;
            for (int i = 0; i < x.Length; i++)
            {
                corrcoef_molecular += (x[i] - average_x) * (y[i] - average_y);
                corrcoef_denominator_x += Math.Pow(x[i] - average_x, 2);
                corrcoef_denominator_y += Math.Pow(y[i] - average_y, 2);
            }
            // Taking the absolute value scores an inverted curve as high as a matching one; an
            // exact mirror image gives 1.
            corrcoef_molecular = Math.Abs(corrcoef_molecular);
            corrcoef_denominator_x = Math.Sqrt(corrcoef_denominator_x);
            corrcoef_denominator_y = Math.Sqrt(corrcoef_denominator_y);
            // A constant curve makes the numerator and the denominator 0, producing NaN, which
            // fails the threshold comparison.
            corrcoef = corrcoef_molecular / (corrcoef_denominator_x * corrcoef_denominator_y);
            return corrcoef;
        }

    }
}
