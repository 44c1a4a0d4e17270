/*
 * Smooths arrays of curve values in place. The public entry points chain three passes: SmoothPeak
 * flattens one-point peaks and valleys, SmoothSlope evens out abrupt changes in step size, and
 * SmoothCurve refits each four-point window to a parabola through SecondDegreeCurveFitting. Both
 * entry points repeat that chain twice, with SmoothCurve also added at the end or the start. Each
 * pass walks left to right and reads values it has already changed. Smoothslope_bl separately
 * removes a linear baseline.
 */
using System;
using System.Linq;

namespace Qualero.LineGene.Algorithms
{
    public static class CurveSmoothFitting
    {
        /// <summary>
        /// 对原始数据进行平滑
        /// </summary>
        /// <param name="yValues"></param>
        public static void FittingRawData(double[] yValues)
        {
            for (int i = 0; i < 2; i++)
            {
                SmoothPeak(yValues);
                SmoothSlope(yValues);
                SmoothCurve(yValues);
            }
            SmoothCurve(yValues);
        }


        /// <summary>
        /// 平滑处理
        /// </summary>
        /// <param name="yValues"></param>
        public static void Fitting(double[] yValues)
        {
            // When the first step is more than three times the second, the first point is copied
            // from the second. For example, 10, 40, 42 gives 30 / 3 = 10 > 2, so the first value
            // becomes 40. At least three values are needed.
            if (Math.Abs(yValues[0] - yValues[1]) / 3 > Math.Abs(yValues[1] - yValues[2]))
            {
                yValues[0] = yValues[1];
            }
            SmoothCurve(yValues);
            for (int i = 0; i < 2; i++)
            {
                SmoothPeak(yValues);
                SmoothSlope(yValues);
                SmoothCurve(yValues);
            }
        }


        private static void SmoothPeak(double[] yValues)
        {
            if (yValues.Length < 3)
                return;

            double a = 0;
            double b = yValues[0];
            double c = yValues[1];

            for (int i = 2; i < yValues.Length; i++)
            {
                a = b;
                b = c;
                c = yValues[i];
                // A point that is not below both neighbours, or not above both, counts as a peak
                // or valley, ties included, and is set to their average. For example, 1, 5, 2
                // makes the middle 1.5. The new value then acts as the left neighbour in the next
                // test, and the end values never change.
                if (b >= a && b >= c || b <= a && b <= c)
                {
                    b = (a + c) / 2;
                    yValues[i - 1] = b;
                }
            }
        }

        private static void SmoothPeak_Up(double[] yValues)
        {
            if (yValues.Length < 3)
                return;

            double a = 0;
            double b = yValues[0];
            double c = yValues[1];

            for (int i = 2; i < yValues.Length; i++)
            {
                a = b;
                b = c;
                c = yValues[i];
                // Same walk as SmoothPeak, but only local maxima are averaged.
                if (b >= a && b >= c)
                {
                    b = (a + c) / 2;
                    yValues[i - 1] = b;
                }
            }
        }

        private static void SmoothPeak_Down(double[] yValues)
        {
            if (yValues.Length < 3)
                return;

            double a = 0;
            double b = yValues[0];
            double c = yValues[1];

            for (int i = 2; i < yValues.Length; i++)
            {
                a = b;
                b = c;
                c = yValues[i];
                // Only local minima are averaged here.
                if (b <= a && b <= c)
                {
                    b = (a + c) / 2;
                    yValues[i - 1] = b;
                }
            }
        }

        private static void SmoothSlope(double[] yValues)
        {
            int len = yValues.Length;
            if (len < 4)
                return;

            double[] pts = new double[] { 0, yValues[0], yValues[1], yValues[2] };

            double[] dts = new double[3];
            for (int i = 3; i < len; i++)
            {
                pts[0] = pts[1];
                pts[1] = pts[2];
                pts[2] = pts[3];
                pts[3] = yValues[i];

                dts[0] = pts[1] - pts[0];
                dts[1] = pts[2] - pts[1];
                dts[2] = pts[3] - pts[2];

                // When the middle of three successive steps is larger or smaller than both others,
                // the third point moves to the midpoint of its neighbours. For example, 0, 1, 5, 6
                // has steps 1, 4, 1, so 5 becomes 3.5.
                if (dts[1] > dts[2] && dts[1] > dts[0] ||
                    dts[1] < dts[2] && dts[1] < dts[0])
                {
                    pts[2] = (pts[1] + pts[3]) / 2d;
                    yValues[i - 1] = pts[2];
                }
                else if (dts[1] > dts[0] * 3 / 2)
                {
                    pts[1] = pts[0] + (int)(dts[0] * 2 / 3 + dts[1] / 3);
                    yValues[i - 2] = pts[1];
                }
                else if (dts[2] > dts[1] * 3 / 2)
                {
                    pts[2] = pts[1] + (int)(dts[1] * 2 / 3 + dts[2] / 3);
                    yValues[i - 1] = pts[2];
                }
            }
        }


        public static void SmoothCurve(double[] yValues)
        {
            // Three copies of the first and last values pad each end, so the end points sit inside
            // full windows. For example, 10 values give 16 slots and 13 windows. The array must
            // not be empty.
            double[] paddedValues = new double[yValues.Length + 6];
            paddedValues[0] = 
            paddedValues[1] =
            paddedValues[2] = yValues[0];

            paddedValues[yValues.Length + 3] =
            paddedValues[yValues.Length + 4] =
            paddedValues[yValues.Length + 5] = yValues[yValues.Length - 1];
            Array.Copy(yValues, 0, paddedValues, 3, yValues.Length);

            int counter = 0;
            double[] x = paddedValues.Select(y => (double)(++counter)).ToArray();
            // Each window fits a parabola to 4 points at x = 1..4 and writes the fitted values
            // back into paddedValues. The next window therefore sees values that are already
            // smoothed. If the determinant is too small, the fit returns null and leaves the window
            // unchanged.
            for (int i = 0; i < paddedValues.Length - 3; i++)
            {
                x[i] = 1;
                x[i + 1] = 2;
                x[i + 2] = 3;
                x[i + 3] = 4;
                SecondDegreeCurveFitting.Fitting(x, paddedValues, i);
            }

            // Only the unpadded middle is copied back, so the length is unchanged.
            Array.Copy(paddedValues, 3, yValues, 0, yValues.Length);
        }

        public static void Smoothslope_bl(double[] yValues, double slope, int fdm, short endpoint = 0)
        {
            // Subtracts slope times the one-based position from each value; for example, slope 0.5
            // lowers index 0 by 0.5 and index 3 by 2. From index max(fdm + 1, 2) on, any value
            // below its predecessor is raised to it, so that part never decreases.
            if (yValues.Length < 3) return;
            for (int i = 0; i < yValues.Length; i++)
            {
                yValues[i] = yValues[i] - slope * (i + 1);

                // 平滑处理 
                if (i > fdm && i > 1)
                {
                    if (yValues[i] < yValues[i - 1])
                    {
                        yValues[i] = yValues[i - 1];
                    }
                }
            }
        }
    }
}
