/*
 * Normalizes one well and channel's melt curve for HRM comparison. It finds the sample window
 * around the assay's pre-melt start and post-melt stop temperatures, widened by five samples on
 * each side. It rescales that slice so the pre-melt edge reads 100 and the post-melt edge reads 0.
 * It also stores the matching temperatures. Samples are treated as evenly spaced between StartTemp
 * and EndTemp.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.HRM
{
    /// <summary>
    /// 拉齐算法
    /// </summary>
    class HRMAlignedAlgorithm
    {
        public HRMWcResult CalculateAlignedData(MeltWcResult melt, Experiment exper)
        {
            Assay nowAss = exper.GetAssay(melt.WellIndex, melt.ChannelIndex);
            HRMWcResult hrm = new HRMWcResult(melt.WellIndex, nowAss.Detector.Name, melt.ChannelIndex);

            var setting = exper.Analysis.Setting.HRMSetting.HRMAssaySettings.First(set => set.Assay == nowAss);
            double[] fluore = melt.Intensities;

            int NumSpots = fluore.Length;
            // Temperature step per sample; for example, 60 to 95 over 351 samples gives 0.1
            // degrees.
            double GrapTemp = (melt.EndTemp - melt.StartTemp) / (NumSpots - 1);
            int index = 0;

            // First sample index whose temperature reaches PreMeltStart; First throws if no sample
            // does.
            index = fluore.Select((x, index2) => { if (melt.StartTemp + GrapTemp * index2 >= setting.PreMeltStart) { return index2; } else { return -1; } }).Where(x => x >= 0).First();
            double validPreSample;
            int validPreIndex;
            // Steps back five samples so the fit includes points before the region, or uses index
            // 0 when there are fewer than five.
            if (index < 5)
            {
                validPreSample = fluore.First();
                validPreIndex = 0;
            }
            else
            {
                validPreSample = fluore[index - 5];
                validPreIndex = index - 5;
            }//获取比如74.8对应的光强拟合的点的坐标，需要往前取六七个点，作为计算依据

            // Last sample index at or below PostMeltStop; Last throws if none qualifies.
            index = fluore.Select((x, index2) => { if (melt.StartTemp + GrapTemp * index2 <= setting.PostMeltStop) { return index2; } else { return -1; } }).Where(x => x >= 0).Last();
            double validPostSample;
            int validPostIndex;
            if (index + 5 >= fluore.Length)
            {
                validPostSample = fluore.Last();
                validPostIndex = fluore.Length;
            }
            else
            {
                validPostSample = fluore[index + 5];
                validPostIndex = index + 5;
            }//获取比如87对应的光强拟合的点的坐标，需要往后取五六个点，作为计算依据
            double[] useData = fluore.Where((flu, index2) => index2 >= validPreIndex && index2 <= validPostIndex).ToArray();
            // The pre edge maps to 100 and the post edge to 0; with pre 800, post 200 and a sample
            // of 500, the result is 50. Equal edges would divide by zero, so the raw slice is
            // kept.
            if ((validPreSample - validPostSample) != 0)
            {
                hrm.AlignedData = useData.Select(flu => (flu - validPostSample) / (validPreSample - validPostSample) * 100).ToArray();
            }
            else
            {
                hrm.AlignedData = useData;
            }
            Func<double[]> toData = new Func<double[]>(() =>
            {
                // Uses the same index bounds as useData, so TempData lines up with AlignedData
                // point by point.
                double[] ret = fluore.Select((flu, index2) => { if (index2 >= validPreIndex && index2 <= validPostIndex) { var target = melt.StartTemp + GrapTemp * index2; return target; } else { return -1; } }).Where(temp => temp >= 0).ToArray();
                return ret;
            });
            hrm.TempData = toData.Invoke();
            // Clamps aligned values into 0 to 100, stopping before the last element.
            for (int i = 0; i < hrm.AlignedData.Count() - 1; i++)
            {
                if (hrm.AlignedData[i] > 100) hrm.AlignedData[i] = 100;
                if (hrm.AlignedData[i] < 0) hrm.AlignedData[i] = 0;
            }
            return hrm;
        }


    }
}
