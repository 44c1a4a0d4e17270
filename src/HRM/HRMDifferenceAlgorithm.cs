/*
 * For every assay, subtracts the reference well's aligned curve from each well's aligned curve,
 * point by point. When no well matches ReferenceWellIndex, the difference equals the aligned data
 * itself.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.HRM
{
    class HRMDifferenceAlgorithm
    {
        public void CalculateDifferenceData(Experiment exper)
        {

            var standardWellIndex = exper.Analysis.Setting.HRMSetting.ReferenceWellIndex;
            foreach (var ares in exper.Analysis.Result.HRMResult.AssayResults)
            {
                // Lazy query, re-evaluated on each Count and First call inside the loop.
                var referenceData = ares.HRMWcResults.Where(wcResult => wcResult.WellIndex == standardWellIndex).Select(wcResult => wcResult.AlignedData);

                foreach (var wcResult in ares.HRMWcResults)
                {
                    wcResult.DifferenceData = new double[wcResult.AlignedData.Count()];
                    // Reads the reference at the same index. The loop stops one short, so the
                    // final DifferenceData entry stays 0.
                    for (int i = 0; i < wcResult.AlignedData.Count() - 1; i++)
                    {
                        if (referenceData.Count() > 0)
                        {
                            wcResult.DifferenceData[i] = wcResult.AlignedData[i] - referenceData.First()[i];
                        }
                        else
                        {
                            wcResult.DifferenceData[i] = wcResult.AlignedData[i] - 0;
                        }
                    }
                }
            }
        }

    }
}
