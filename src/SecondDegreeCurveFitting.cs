/*
 * Fits a parabola y = A·x² + B·x + C to a run of points by least squares, solving the three normal
 * equations with Cramer's rule. HangLieShi gives each 3×3 determinant from nine values stored in
 * row order. Fitting returns the coefficients and also overwrites the fitted y values with the
 * curve's values, which is the result SmoothCurve uses. When the system is near singular it
 * returns null and leaves the y values alone.
 */
using System;

namespace Qualero.LineGene.Algorithms
{
    public class SecondDegreeCurveCoefficient
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public double GetY(double x)
        {
            return A * x * x + B * x + C;
        }
    }

    public static class SecondDegreeCurveFitting
    {
        public static SecondDegreeCurveCoefficient Fitting(double[] ptx, double[] pty, int beginIndex = 0, int count = 4)
        {
            if (ptx.Length != pty.Length)
                throw new ArgumentException("ptx.Length != pty.Length");

            double x;
            double sum_x = 0, sum_y = 0, sum_x2 = 0, sum_xy = 0, sum_x3 = 0, sum_x2y = 0, sum_x4 = 0, y = 0;
            // A count under 4 means every point from beginIndex to the end of the arrays.
            if (count < 4)
                count = ptx.Length - beginIndex;

            for (int i = 0; i < count; i++)
            {
                x = ptx[beginIndex + i];
                y = pty[beginIndex + i];
                sum_x += x;
                sum_y += y;
                sum_x2 += x * x;
                sum_xy += x * y;
                sum_x3 += x * x * x;
                sum_x2y += x * x * y;
                sum_x4 += x * x * x * x;
            }

            double[] dataArray = new double[9];
            // Rows are [n, Σx, Σx²], [Σx, Σx², Σx³], [Σx², Σx³, Σx⁴]. For x = 1 to 4 the sums are
            // 4, 10, 30, 100 and 354 and the determinant is 80, so SmoothCurve's windows always
            // pass the check.
            dataArray[0] = count;
            dataArray[1] = sum_x;
            dataArray[2] = sum_x2;
            dataArray[3] = sum_x;
            dataArray[4] = sum_x2;
            dataArray[5] = sum_x3;
            dataArray[6] = sum_x2;
            dataArray[7] = sum_x3;
            dataArray[8] = sum_x4;
            double determinant = HangLieShi(dataArray);
            // A determinant under 0.01 returns null before any y value is written.
            if (determinant < 0.01)
                return null;

            // Each numerator swaps one column of the matrix for the right-hand side Σy, Σxy, Σx²y.
            dataArray[0] = sum_y;
            dataArray[1] = sum_x;
            dataArray[2] = sum_x2;
            dataArray[3] = sum_xy;
            dataArray[4] = sum_x2;
            dataArray[5] = sum_x3;
            dataArray[6] = sum_x2y;
            dataArray[7] = sum_x3;
            dataArray[8] = sum_x4;
            // By Cramer's rule, this numerator divided by the determinant is the constant term C.
            double numeratorC = HangLieShi(dataArray);

            dataArray[0] = count;
            dataArray[1] = sum_y;
            dataArray[2] = sum_x2;
            dataArray[3] = sum_x;
            dataArray[4] = sum_xy;
            dataArray[5] = sum_x3;
            dataArray[6] = sum_x2;
            dataArray[7] = sum_x2y;
            dataArray[8] = sum_x4;
            // This numerator divided by the determinant is the linear coefficient B.
            double numeratorB = HangLieShi(dataArray);

            dataArray[0] = count;
            dataArray[1] = sum_x;
            dataArray[2] = sum_y;
            dataArray[3] = sum_x;
            dataArray[4] = sum_x2;
            dataArray[5] = sum_xy;
            dataArray[6] = sum_x2;
            dataArray[7] = sum_x3;
            dataArray[8] = sum_x2y;
            // This numerator divided by the determinant is the quadratic coefficient A.
            double numeratorA = HangLieShi(dataArray);

            // pty is overwritten in place, so the caller's data array comes back smoothed.
            for (int i = 0; i < count; i++)
            {
                x = ptx[beginIndex + i];
                pty[beginIndex + i] = (numeratorC + numeratorB * x + numeratorA * x * x) / determinant;
            }

            return new SecondDegreeCurveCoefficient
            {
                A = numeratorA / determinant,
                B = numeratorB / determinant,
                C = numeratorC / determinant
            };
        }

        /// <summary>
        /// Sarrus' rule: the three down-right diagonal products minus the three up-right ones, for
        /// a 3×3 matrix stored row by row.
        /// </summary>
        private static double HangLieShi(double[] matrix)
        {
            double result = (matrix[0] * matrix[4] * matrix[8] + matrix[1] * matrix[5] * matrix[6] + matrix[2] * matrix[3] * matrix[7])
                - (matrix[2] * matrix[4] * matrix[6] + matrix[5] * matrix[7] * matrix[0] + matrix[1] * matrix[3] * matrix[8]);
            return result;
        }
    }
}
