/*
 * Wraps the native alg02.dll melt-curve fitting with a managed entry point, and adds managed
 * numerical helpers. Fitting flattens a ControlParams value into the six-double array that the
 * native FittingMeltCurve expects. DifferentiateThreePoint estimates a slope from a parabola
 * through three samples. Spline_new uses that helper to build cubic-spline coefficients, with b, c
 * and d filled in place for every sample point, including the last one.
 */
using System;
using System.Runtime.InteropServices;

namespace Qualero.LineGene.Algorithms.Melt
{
    /// <summary>
    /// 调用Alg02.dll的函数
    /// </summary>
    public static class A02Melt
    {
        /// <summary>
        /// Peak-filtering options handed to the native fit. Fitting passes them by position, so
        /// their order there matters, not their order here.
        /// </summary>
        public struct ControlParams
        {
            /// <summary>
            /// 是否使用控制参数
            /// </summary>
            public bool Used
            {
                get;
                set;
            }

            /// <summary>
            /// 最小熔解温度
            /// </summary>
            public double MinTm
            {
                get;
                set;
            }

            /// <summary>
            /// 最大峰宽，大于此参数是排除
            /// </summary>
            public double MaxWidth
            {
                get;
                set;
            }

            /// <summary>
            /// 最小峰宽，小于此参数是排除
            /// </summary>
            public double MinWidth
            {
                get;
                set;
            }

            /// <summary>
            /// peaks靠近系数
            /// </summary>
            public double PeakSpace
            {
                get;
                set;
            }

            /// <summary>
            /// peaks靠近系数2
            /// </summary>
            public double PeakCloseFactor
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Used by DoFitting when no assay setting is found; Used = false marks the control values
        /// as not applied.
        /// </summary>
        public static readonly ControlParams EmptyControlParams = new ControlParams
        {
            Used = false,
            MinTm = 0,
            MaxWidth = 0,
            MinWidth = 0,
            PeakSpace = 0,
            PeakCloseFactor = 0,
        };

        /// <summary>
        /// The caller owns result and must size it for the native writer; DoFitting allocates
        /// count*10+40 doubles.
        /// </summary>
        [DllImport("alg02.dll")]
        private static extern void FittingMeltCurve(
            [In]double[] temps,
            [In]double[] intensities,
            [In]int count,
            [In]double[] controlParams,
            [Out]double[] result,
            double max_b,
            bool SelvaLorCy5_If);

        /// <summary>
        /// Fits m = m0 + a*t^2 + b*t through the three samples, with t measured from
        /// samplePoints[index0], and returns the slope 2*a*t + b at samplePoints[indexT]. For x =
        /// 0,1,2 and values 0,1,4: a1 = 1, a2 = 4, a = (4-2)/(4-2) = 1, b = 0, and at indexT = 2
        /// the result is 4. Equal sample points divide by zero.
        /// </summary>
        public static double DifferentiateThreePoint(double[] samplePoints, double[] sampleValues,
            int indexT, int index0, int index1, int index2)
        {
            double m0 = sampleValues[index0];
            double m1 = sampleValues[index1];
            double m2 = sampleValues[index2];

            double x1 = samplePoints[indexT] - samplePoints[index0];
            double x2 = samplePoints[index1] - samplePoints[index0];
            double x3 = samplePoints[index2] - samplePoints[index0];

            double a1 = m1 - m0;
            double a2 = m2 - m0;

            double a = (a2 - (x3 * a1) / x2) / ((x3 * x3) - (x2 * x3));
            double b = (a1 - a * (x2 * x2)) / x2;

            return (2 * a * x1) + b;
        }


        /// <summary>
        /// Natural cubic spline: for interval i, S(x) = pflou[i] + b[i]dx + c[i]dx^2 + d[i]dx^3
        /// with dx = x - ptemp[i]. Needs n &gt;= 3 and caller-allocated b, c and d of length n.
        /// </summary>
        public static void Spline_new(int n, double[] ptemp, double[] pflou, double[] b, double[] c, double[] d)
        {
            double[] x = (double[])ptemp.Clone();

            double[] h = new double[n - 1], delta = new double[n - 1], lamda = new double[n - 1];

            for (int i = 0; i < n - 1; i++)
            {
                h[i] = 0; delta[i] = 0; lamda[i] = 0;
            }

            double[] D = new double[n * n];
            for (int i = 0; i < n * n; i++)
            {
                D[i] = 0;
            }

            double[] B = new double[n];
            for (int i = 0; i < n; i++)
            {
                B[i] = 0;
            }
            // 求出各个h[x]和delta[x]
            for (int i = 0; i < n - 1; i++)
            {
                // h holds the value at the interval start, delta the interval width and lamda the
                // rise in value.
                h[i] = pflou[i];
                delta[i] = ptemp[i + 1] - ptemp[i];
                lamda[i] = pflou[i + 1] - pflou[i];
            }

            // Interior rows of the n-by-n row-major system: delta[i-1]*c[i-1] +
            // 2(delta[i-1]+delta[i])*c[i] + delta[i]*c[i+1] = 3*(difference of adjacent slopes).
            for (int i = 1; i < n - 1; i++)
            {
                B[i] = 3 * ((lamda[i] / delta[i]) - (lamda[i - 1] / delta[i - 1]));
                D[i * n + i - 1] = delta[i - 1];
                D[i * n + i] = 2 * (delta[i - 1] + delta[i]);
                D[i * n + i + 1] = delta[i];
            }
            // The end rows are identity rows with B = 0, so c[0] and c[n-1] solve to 0, the
            // natural-spline end condition.
            D[0] = 1;
            D[n * n - 1] = 1;

            // Forward then backward row elimination, on D and B together, reduces the tridiagonal
            // matrix to its diagonal, so each c is B divided by the diagonal entry.
            for (int j = 1; j < n; j++)
            {
                double f = D[n * j + j - 1] / D[n * (j - 1) + j - 1];
                for (int i = 1; i <= n; i++)
                {
                    D[n * j + i - 1] = D[n * j + i - 1] - D[n * (j - 1) + i - 1] * f;
                }
                B[j] = B[j] - B[j - 1] * f;
            }

            for (int j = 1; j < n; j++)
            {
                double f = D[(n - j - 1) * n + n - j] / D[(n - j) * n + n - j];
                for (int i = 1; i <= n; i++)
                {
                    D[(n - j - 1) * n + i - 1] = D[(n - j - 1) * n + i - 1] - D[(n - j) * n + i - 1] * f;
                }
                B[n - j - 1] = B[n - j - 1] - B[n - j] * f;
            }

            for (int i = 1; i <= n; i++)
            {
                c[i - 1] = (1 / D[(i - 1) * n + i - 1]) * B[i - 1];
            }

            // Standard spline back-substitution: d comes from the change in c over the interval,
            // and b from the interval slope corrected by c.
            for (int i = 0; i < n - 1; i++)
            {
                d[i] = (c[i + 1] - c[i]) / (3 * delta[i]);
                b[i] = lamda[i] / delta[i] - delta[i] * (2 * c[i] + c[i + 1]) / 3;
            }
            double[] xx = new double[n];
            int k;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n - 1; j++)
                {
                    if (x[i] >= ptemp[j] && x[i] <= ptemp[j + 1])
                    {
                        k = j;
                        break;
                    }
                    else
                    {
                        // With falling temperatures the test above fails; a point equal to
                        // ptemp[j] is the start of interval j.
                        if (x[i] == ptemp[j])
                        {
                            k = j;
                            xx[i] = h[k] + b[k] * (x[i] - ptemp[k]) + c[k] * Math.Pow((x[i] - ptemp[k]), 2) + d[k] * Math.Pow((x[i] - ptemp[k]), 3);
                        }
                    }
                }
            }

            // The last point starts no interval, so its coefficients come from parabolas through
            // the last three points: b is the slope of pflou, c the slope of b, and d the slope of
            // c.
            b[n - 1] = DifferentiateThreePoint(ptemp, pflou, n - 1, n - 3, n - 2, n - 1);
            c[n - 1] = DifferentiateThreePoint(ptemp, b, n - 1, n - 3, n - 2, n - 1);
            d[n - 1] = DifferentiateThreePoint(ptemp, c, n - 1, n - 3, n - 2, n - 1);
        }

        /// <summary>
        /// Packs the control values in the fixed order Used (1 or 0), MinTm, MaxWidth, MinWidth,
        /// PeakSpace, PeakCloseFactor, then the native call fills resultData.
        /// </summary>
        public static void Fitting(double[] temps, double[] intensities, int count, ControlParams controlParams, double[] resultData, double max_b, bool SelvaLorCy5_If)
        {
            double[] ctrlParams = new double[6];
            ctrlParams[0] = controlParams.Used ? 1 : 0;
            ctrlParams[1] = controlParams.MinTm;
            ctrlParams[2] = controlParams.MaxWidth;
            ctrlParams[3] = controlParams.MinWidth;
            ctrlParams[4] = controlParams.PeakSpace;
            ctrlParams[5] = controlParams.PeakCloseFactor;

            FittingMeltCurve(temps, intensities, count, ctrlParams, resultData, max_b, SelvaLorCy5_If);
        }
    }
}
