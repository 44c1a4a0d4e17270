/*
 * Estimates a peak height from values centred on the peak. It fits ln(y) as a straight line in the
 * squared offset from the middle index and returns the fitted value at the centre.
 */
using System;
using System.Linq;

namespace Qualero.LineGene.Algorithms
{
    public static class ExponentialFittingPeak
    {
        /// <summary>
        /// 序列峰拟合
        /// 先按指数曲线拟合
        /// 再按二元一次方程曲线拟合
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static double Fitting(double[] values)
        {
            int len = values.Length;
            double peak = values[len / 2];
            double[] x = new double[len];
            double[] y = new double[len];

            for (int i = 0; i < len; i++)
            {
                // x is the squared distance from the middle index; for example, length 5 gives 4,
                // 1, 0, 1, 4. For even lengths the middle is the upper of the two central points.
                x[i] = (double)(i - len / 2) * (i - len / 2);
                y[i] = values[i];

                // Any value below 1 stops the fit, and the raw middle value is returned.
                if (y[i] < 1) return peak;
                y[i] = Math.Log(y[i]);
            }

            double _x = x.Sum() / len;
            double _y = y.Sum() / len;
            double up = 0d, down = 0d;
            for (int i = 0; i < len; i++)
            {
                up += ((x[i] - _x) * (y[i] - _y));
                down += ((x[i] - _x) * (x[i] - _x));
            }
            // Ordinary least-squares slope of ln(y) on x, taken about the means.
            double k = up / down;

            double b = _y - (k * _x);
            // x at the middle is 0, so this is exp(b), the fitted centre height.
            double result = Math.Exp(x[len / 2] * k + b);
            return result;
        }
    }
}
