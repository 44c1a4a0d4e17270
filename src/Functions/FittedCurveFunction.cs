/*
 * Evaluates a fitted curve at a given x from the coefficients stored on its FittedCurve; the two
 * logistic curve types use a six-coefficient logistic plus a linear term, and any other curve type
 * throws NotImplementedException.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Functions
{
    public class FittedCurveFunction : IFittedCurveFunction
    {
        private readonly FittedCurve fittedCurve;

        public FittedCurveFunction(FittedCurve fittedCurve)
        {
            this.fittedCurve = fittedCurve;
        }

        public double GetY(double x)
        {
            if (fittedCurve.CurveType == FittedCurveType.FiveParameterLogistic ||
                fittedCurve.CurveType == FittedCurveType.ModifiedFiveParameterLogistic)
                return GetLogisticY(x);
            else
                throw new System.NotImplementedException();
        }

        /// <summary>
        /// Requires at least six coefficients, in the order x0, k, A, D, S, v.
        /// </summary>
        private double GetLogisticY(double x)
        {
            double x0 = fittedCurve.Coefficients[0];
            double k = fittedCurve.Coefficients[1];
            double A = fittedCurve.Coefficients[2];
            double D = fittedCurve.Coefficients[3];
            double S = fittedCurve.Coefficients[4];
            double v = fittedCurve.Coefficients[5];

            // Computes y = A + (D - A) / (1 + e^(k(x - x0)))^v + S*x; at x = x0 with v = 1 the
            // denominator is 2, so y is halfway between A and D, plus S*x0.
            double y1 = (D - A) / System.Math.Pow(1 + System.Math.Exp(k * (x - x0)), v);
            double y2 = A;
            double y3 = S * x;
            return y1 + y2 + y3;
        }
    }
}
