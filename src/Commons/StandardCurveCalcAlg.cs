/*
 * Fits a least-squares line of Ct against log10 of known concentration over the target's valid
 * standard wells. It writes the slope, intercept, relative error and correlation into the target's
 * StdCurveResult. When the imported setting is used, only entries indexed at or beyond the plate's
 * well count take part. With fewer than two distinct concentrations, only the count of valid
 * standards is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// 标曲计算算法
    /// </summary>
    public class StandardCurveCalcAlg
    {
		public void Calculate(ICtAnalyzedTarget target, Int32 plateWellCount)
		{
			StandardCurveResult result = target.StdCurveResult;
			IList<AnalyzedWell> validStdCurveWells = target.Wells.Where(x => x.TaskType == AssayTaskType.Standard && x.Ct >= 1 && x.KnownConcentration > Double.Epsilon).ToList();
			if (target.StdCurveSetting.IsUsedImportedSetting)
			{
				validStdCurveWells = validStdCurveWells.Where(x => x.WellIndex >= plateWellCount && x.Ct >= 1).ToList();
			}

			result.NumberOfValidStandard = (Int16)validStdCurveWells.Select(x => x.KnownConcentration).Distinct().Count();
            if (result.NumberOfValidStandard < 2) return;
			// Each well's Concentration is overwritten with its log10, so a known concentration of
			// 1000 becomes 3.
			foreach (AnalyzedWell well in validStdCurveWells) well.Concentration = Math.Log10(well.KnownConcentration);

			Double SxyAdd = 0;
			Double SxxAdd = 0;
			Double SyyAdd = 0;
			Double averageConcentration = 0;
			Double averageCycle = 0;

			averageConcentration = validStdCurveWells.Average(x => x.Concentration);
			averageCycle = validStdCurveWells.Average(x => x.Ct);
			foreach (AnalyzedWell well in validStdCurveWells)
			{
				SxyAdd += (well.Concentration - averageConcentration) * (well.Ct - averageCycle);
				SxxAdd += (well.Concentration - averageConcentration) * (well.Concentration - averageConcentration);
				SyyAdd += (well.Ct - averageCycle) * (well.Ct - averageCycle);
			}
			// For example, points (2, 30) and (3, 26.7) give Sxy = -1.65 and Sxx = 0.5, so the
			// slope is -3.3 and the intercept is 28.35 + 3.3 * 2.5 = 36.6.
			result.Slop = SxyAdd / SxxAdd;
			result.Intercept = averageCycle - result.Slop * averageConcentration;

			result.Error = 0;
			foreach (AnalyzedWell well in validStdCurveWells)
			{
				Double cycle = well.Concentration * result.Slop + result.Intercept;
				result.Error += Math.Pow(well.Ct - cycle, 2);
			}
			// The error is the root-mean-square Ct residual divided by the mean Ct, which gives a
			// relative value.
			result.Error = Math.Sqrt(result.Error / validStdCurveWells.Count) / averageCycle;
			result.Correlation = SxyAdd / Math.Sqrt(SxxAdd * SyyAdd);
		}
    }
}
