using System.Runtime.InteropServices;
using System.Text;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// 调用Alg01.dll的函数: S-curve fitting of amplification curves and the automatic threshold.
    /// </summary>
    public static class Alg01
    {
        /// <summary>
        /// Passed by reference and in arrays, so the fields keep the native order and types.
        /// Coefficients 1 to 6 are x0, k, A, D, S, v of the fitted curve, 7 the baseline gradient.
        /// Cycles are 1-based; a baseline end of 32767 marks a well without amplification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCurveFittingResult
        {
            public double Coefficient1;
            public double Coefficient2;
            public double Coefficient3;
            public double Coefficient4;
            public double Coefficient5;
            public double Coefficient6;
            public double Coefficient7;
            public double Coefficient8;
            public FittedCurveType UsedMethod;
            public double Efficiency;
            public double KneeCycle;
            public int BaselineStartCycle;
            public int BaselineEndCycle;
            public double LinregBaseline;

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("Coefficients={0},{1},{2},{3},{4},{5},{6},{7},", Coefficient1, Coefficient2,
                    Coefficient3, Coefficient4, Coefficient5, Coefficient6, Coefficient7, Coefficient8);
                builder.AppendFormat("UsedMethod={0},", UsedMethod);
                builder.AppendFormat("Efficiency={0},", Efficiency);
                builder.AppendFormat("KneeCycle={0},", KneeCycle);
                builder.AppendFormat("BaselineStartCycle={0},", BaselineStartCycle);
                builder.AppendFormat("BaselineEndCycle={0},", BaselineEndCycle);
                builder.AppendFormat("LinregBaseline={0},", LinregBaseline);
                return builder.ToString();
            }
        }

        /// <summary>
        /// Fits the curve of count cycles and writes the fitted values back into values.
        /// </summary>
        [DllImport("alg01.dll")]
        public static extern void FittingSCurve([In, Out] double[] values, int count, ref SCurveFittingResult result);

        /// <summary>
        /// The threshold, in fiftieths of an intensity, from all wells' curves held back to back in
        /// fluorescence.
        /// </summary>
        [DllImport("alg01.dll")]
        public static extern int CalculateBestThreshold(SCurveFittingResult[] results, double[] fluorescence,
            int wellCount, int cycleCount, ref double threshold);

        /// <summary>
        /// The threshold that makes the standard curve of the standards straightest; returns 0 when
        /// one is found.
        /// </summary>
        [DllImport("alg01.dll")]
        public static extern int CalculateBestThreshold_STD(SCurveFittingResult[] results, double[] concentrations,
            double[] fluorescence, int wellCount, int cycleCount, ref double threshold);
    }
}
