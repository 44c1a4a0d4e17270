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
        /// <summary>
        /// Fits y = A·x² + B·x + C by least squares over count points starting at beginIndex. The
        /// fitted values are written back into pty. A count below 4 means "to the end of the
        /// array".
        /// </summary>
        public static SecondDegreeCurveCoefficient Fitting(double[] ptx, double[] pty, int beginIndex = 0, int count = 4)
        {
            if (ptx.Length != pty.Length)
                throw new ArgumentException("ptx.Length != pty.Length");

            double pty_tmp;
            double sum_x = 0, sum_y = 0, sum_x2 = 0, sum_xy = 0, sum_x3 = 0, sum_x2y = 0, sum_x4 = 0, pox = 0;
            if (count < 4)
                count = ptx.Length - beginIndex;

            for (int i = 0; i < count; i++)
            {
                // The names are swapped: pty_tmp holds x and pox holds y.
                pty_tmp = ptx[beginIndex + i];
                pox = pty[beginIndex + i];
                sum_x += pty_tmp;
                sum_y += pox;
                sum_x2 += pty_tmp * pty_tmp;
                sum_xy += pty_tmp * pox;
                sum_x3 += pty_tmp * pty_tmp * pty_tmp;
                sum_x2y += pty_tmp * pty_tmp * pox;
                sum_x4 += pty_tmp * pty_tmp * pty_tmp * pty_tmp;
            }

            // The 3x3 normal-equation matrix is stored row-major as [n, Σx, Σx²; Σx, Σx², Σx³;
            // Σx², Σx³, Σx⁴].
            double[] dataArray = new double[9];
            dataArray[0] = count;
            dataArray[1] = sum_x;
            dataArray[2] = sum_x2;
            dataArray[3] = sum_x;
            dataArray[4] = sum_x2;
            dataArray[5] = sum_x3;
            dataArray[6] = sum_x2;
            dataArray[7] = sum_x3;
            dataArray[8] = sum_x4;
            double leftValue = HangLieShi(dataArray);
            // A determinant below 0.01 is treated as singular, and null is returned with pty left
            // untouched. For x = 1..4 the determinant is 80.
            if (leftValue < 0.01)
                return null;

            dataArray[0] = sum_y;
            dataArray[1] = sum_x;
            dataArray[2] = sum_x2;
            dataArray[3] = sum_xy;
            dataArray[4] = sum_x2;
            dataArray[5] = sum_x3;
            dataArray[6] = sum_x2y;
            dataArray[7] = sum_x3;
            dataArray[8] = sum_x4;
            // By Cramer's rule, this numerator divided by leftValue is the constant term, which is
            // stored as C.
            double paragram_A = HangLieShi(dataArray);

            dataArray[0] = count;
            dataArray[1] = sum_y;
            dataArray[2] = sum_x2;
            dataArray[3] = sum_x;
            dataArray[4] = sum_xy;
            dataArray[5] = sum_x3;
            dataArray[6] = sum_x2;
            dataArray[7] = sum_x2y;
            dataArray[8] = sum_x4;
            // This numerator divided by leftValue is the linear coefficient, stored as B.
            double paragram_B = HangLieShi(dataArray);

            dataArray[0] = count;
            dataArray[1] = sum_x;
            dataArray[2] = sum_y;
            dataArray[3] = sum_x;
            dataArray[4] = sum_x2;
            dataArray[5] = sum_xy;
            dataArray[6] = sum_x2;
            dataArray[7] = sum_x3;
            dataArray[8] = sum_x2y;
            // This numerator divided by leftValue is the quadratic coefficient, stored as A.
            double paragram_C = HangLieShi(dataArray);

            for (int i = 0; i < count; i++)
            {
                pty_tmp = ptx[beginIndex + i];
                pty[beginIndex + i] = (paragram_A + paragram_B * pty_tmp + paragram_C * pty_tmp * pty_tmp) / leftValue;
            }

            return new SecondDegreeCurveCoefficient
            {
                A = paragram_C / leftValue,
                B = paragram_B / leftValue,
                C = paragram_A / leftValue
            };
        }

        /// <summary>
        /// Determinant of a row-major 3x3 matrix, computed by Sarrus' rule.
        /// </summary>
        private static double HangLieShi(double[] matrix)
        {
            double result = (matrix[0] * matrix[4] * matrix[8] + matrix[1] * matrix[5] * matrix[6] + matrix[2] * matrix[3] * matrix[7])
                - (matrix[2] * matrix[4] * matrix[6] + matrix[5] * matrix[7] * matrix[0] + matrix[1] * matrix[3] * matrix[8]);
            return result;
        }
    }
}
