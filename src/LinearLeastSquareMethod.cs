/*
 * Fits a straight line y = Slope·x + Intercept to a set of points by least squares and reports the
 * correlation coefficient r. LinearLeastSquareMethodResult holds the three values and evaluates
 * the line with GetY.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// 线性最小二乘法结果类
    /// </summary>
    public class LinearLeastSquareMethodResult
    {
        /// <summary>
        /// 斜率
        /// </summary>
        public readonly float Slope;
        /// <summary>
        /// 截距
        /// </summary>
        public readonly float Intercept;
        /// <summary>
        /// 相关系数，r^2 越接近1表示拟合得越好
        /// </summary>
        public readonly float r;

        /// <param name="r">相关系数，范围在 -1 到 1 之间，r^2 越接近 1 相关程度越高，越接近 0 相关程度越低。</param>
        public LinearLeastSquareMethodResult(float slope, float intercept, float r)
        {
            Slope = slope;
            Intercept = intercept;
            this.r = r;
        }

        public float GetY(float x)
        {
            return Intercept + Slope * x;
        }
    }

    public static class LinearLeastSquareMethod
    {
        /// <summary>
        /// 线性最小二乘法（Linear Least Squares Method）
        /// </summary>
        /// <param name="points">点集</param>
        /// <returns></returns>
        public static LinearLeastSquareMethodResult Fitting(IEnumerable<PointF> points)
        {
            float xy = 0f;
            float xx = 0f;
            float yy = 0f;
            // Sums are taken about the means. For example, (1,2), (2,4), (3,6) give means 2 and 4,
            // xy 4, xx 2 and yy 8, so slope 2, intercept 0 and r 1. An empty sequence makes
            // Average throw InvalidOperationException.
            var xmean = points.Average(pt => pt.X);
            var ymean = points.Average(pt => pt.Y);
            foreach (var p in points)
            {
                xy += (p.X - xmean) * (p.Y - ymean);
                xx += (p.X - xmean) * (p.X - xmean);
                yy += (p.Y - ymean) * (p.Y - ymean);
            }

            LinearLeastSquareMethodResult  result;
            // When all x are equal, including a single point, no slope can be fitted.
            // float.MaxValue for slope and intercept and an r of 0 mark that case.
            if (xx == 0f)
            {
                result = new LinearLeastSquareMethodResult(float.MaxValue, float.MaxValue, 0f);
            }
            else
            {
                var slope = xy / xx;
                // If all y are equal, xy and the root are both 0, and r comes out NaN.
                var r = xy / (float)Math.Sqrt(xx * yy);
                result = new LinearLeastSquareMethodResult(slope, ymean - xmean * slope, r);
            }
            return result;
        }
    }
}
