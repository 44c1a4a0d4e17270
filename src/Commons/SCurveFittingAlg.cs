/*
 * Fits an S-curve to every well of the current target. For each well it smooths the intensities in
 * place and repairs the curve after a detected end point. It then floors values at 0.01 and runs
 * the fit. Each well gets a FittedCurve built from the fit's coefficients, and the full fit result
 * is added to the context's SCurveResults for the later Ct step. Indexes at or beyond the plate's
 * well count are imported standard-curve entries, whose seventh coefficient comes from the
 * imported setting. Two helpers fit a straight line over a manual baseline window.
 */
using System;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
	public class SCurveFittingAlg
	{
		public void Fitting(ICtAnalyzeAlgorithmContext context)
		{
			var target = context.CurrentTarget;
            foreach (var wellIndex in target.QuanIntensities.Keys)
            {
                var scurveFittingResult = new Alg01.SCurveFittingResult();

                context.Logger.Info("SCurveFittingAlg fitting.wellIndex={0}", wellIndex);
                // The curve is smoothed in place, so the stored target data changes.
                CurveSmoothFitting.Fitting(target.QuanIntensities[wellIndex]);

                // When the end point falls before the last index and is greater than 2, the curve
                // is replaced and smoothed again. When it falls at or past the last index, every
                // point is set to the first value. When it is 2 or less, the curve is kept. For
                // example, with 40 points an end point of 30 triggers a refit, while 39 flattens
                // the curve.
                Int16 FitEndIndex = FixedMoreAmp.SearchEndPoint(target.QuanIntensities[wellIndex]);

                if (FitEndIndex < target.QuanIntensities[wellIndex].Length - 1)
                {
                    if (FitEndIndex > 2)
                    {
                        double[] quanIntensities = FixedMoreAmp.Fitting(target.QuanIntensities[wellIndex], FitEndIndex);
                        for (int i = 0; i < target.QuanIntensities[wellIndex].Length; i++)
                            target.QuanIntensities[wellIndex][i] = quanIntensities[i];

                        CurveSmoothFitting.SmoothCurve(target.QuanIntensities[wellIndex]);
                    }
                }
                else
                {
                    for (int i = 1; i < target.QuanIntensities[wellIndex].Length; i++)
                        target.QuanIntensities[wellIndex][i] = target.QuanIntensities[wellIndex][0];
                }

                // With S-curve fitting enabled, this aliases the stored array, so the 0.01 floor
                // below lands in the target's data. When it is disabled, a copy is used and the
                // stored data is untouched.
                Double[] valuesToFit = target.QuanIntensities[wellIndex];
                if (!context.Exper.Analysis.Setting.CtSetting.IsSCurveFittingEnabled) //手动拟合时不平滑
                {
                    valuesToFit = target.QuanIntensities[wellIndex].ToArray();
                }

                for (int i = 0; i < valuesToFit.Length; i++)
                {
                    if (valuesToFit[i] < 0.01) valuesToFit[i] = 0.01;
                }

                context.Logger.Debug("input " + string.Join(",", valuesToFit));
                context.Logger.Debug("length " + string.Join(",", valuesToFit.Length));
                DoFitting(valuesToFit, ref scurveFittingResult);
                context.Logger.Debug("output " + string.Join(",", valuesToFit.Select(x => x.ToString("0.#")).ToArray()));
                context.Logger.Debug("SCurveFitting Result: "
                    + scurveFittingResult.ToString());
                // Imported entries are offset past the plate wells, so with 96 wells an index of
                // 98 reads imported curve 2.
                if (wellIndex >= context.Exper.GetWellCount())//imported 导入的标曲
                {
                    var importedCurve = context.Exper.Analysis.Setting.StdCurveSetting.ImportedSetting.GetImportedStdCurve(wellIndex - context.Exper.GetWellCount());
                    scurveFittingResult.Coefficient7 = importedCurve.BaselineGradient;
                }
               


                // First throws if the target has no well with this index.
                var well = target.Wells.First(x => x.WellIndex == wellIndex);

                // Coefficients keep the fit's order 1 to 8, so index 6 holds Coefficient7, which
                // may have been overridden for imported entries.
                well.FittedCurve = new FittedCurve
                {
                    CurveType = scurveFittingResult.UsedMethod,
                    Efficiency = scurveFittingResult.Efficiency,
                    Coefficients = new Double[]
					{
						scurveFittingResult.Coefficient1,
						scurveFittingResult.Coefficient2,
						scurveFittingResult.Coefficient3,
						scurveFittingResult.Coefficient4,
						scurveFittingResult.Coefficient5,
						scurveFittingResult.Coefficient6,
                        scurveFittingResult.Coefficient7,
                        scurveFittingResult.Coefficient8,
					}
                };

                // This is set after FittedCurve is built, so only the result stored in the context
                // carries the 32767 value.
                if (target.QuanIntensities[wellIndex].Last() - target.QuanIntensities[wellIndex].First() < CalculateConfig.FlrStartEndDiff)
                {
                    scurveFittingResult.BaselineEndCycle = 32767;//可能增幅太低，无法分析，导致Ct值报了与基线上下限一样的值，在突变检查上就会报出来
                }

                context.SCurveResults.Add(well, scurveFittingResult);
            }
		}

       

		/// <summary>
		/// The array length is passed explicitly along with the array.
		/// </summary>
		private void DoFitting(Double[] values, ref Alg01.SCurveFittingResult result)
		{
			Alg01.FittingSCurve(values, values.Length, ref result);
		}

        /// <summary>
        /// Fits a line over the inclusive cycle window from BaselineStart to BaselineEnd, with x
        /// restarting at 0. For example, a start of 3 and an end of 15 give 13 points at x = 0 to
        /// 12. An empty or inverted window returns a slope of 0.
        /// </summary>
        private double CalculateManualBaselineSlope(ICtAnalyzedTarget target, WellBaselineSetting wellBaselineSetting)
        {
            if (wellBaselineSetting.BaselineEnd <= wellBaselineSetting.BaselineStart) return 0;
            var cycleIndex = 0;
            PointF[] points = target.QuanIntensities[wellBaselineSetting.WellIndex]
                .Skip(wellBaselineSetting.BaselineStart)
                .Take(wellBaselineSetting.BaselineEnd - wellBaselineSetting.BaselineStart + 1)
                .Select(x => new PointF(cycleIndex++, (Single)x))
                .ToArray();
            var fittingResult = LinearLeastSquareMethod.Fitting(points);
            return fittingResult.Slope;
        }

        /// <summary>
        /// Uses the same window as the slope helper but returns the whole fit result. An empty or
        /// inverted window returns a result built from float.MaxValue, float.MaxValue and 0.
        /// </summary>
        private LinearLeastSquareMethodResult CalculateManualBaselineSlopewithR(ICtAnalyzedTarget target, WellBaselineSetting wellBaselineSetting)
        {
            if (wellBaselineSetting.BaselineEnd <= wellBaselineSetting.BaselineStart)
            {
                return new LinearLeastSquareMethodResult(float.MaxValue, float.MaxValue, 0);
            }
            var cycleIndex = 0;
            PointF[] points = target.QuanIntensities[wellBaselineSetting.WellIndex]
                .Skip(wellBaselineSetting.BaselineStart)
                .Take(wellBaselineSetting.BaselineEnd - wellBaselineSetting.BaselineStart + 1)
                .Select(x => new PointF(cycleIndex++, (Single)x))
                .ToArray();
            var fittingResult = LinearLeastSquareMethod.Fitting(points);
            return fittingResult;
        }


	}
}
