/*
 * Reads values from a fitted curve's coefficients. Only the second-degree type is handled:
 * coefficient 0 is returned as the knee cycle and coefficient 2 as the background intensity. Any
 * other type throws NotSupportedException.
 */
using System;

namespace Qualero.LineGene.Algorithms
{
    static class FittedCurveHelper
    {
        public static double GetKneeCycle(Models.FittedCurve curve)
        {
            if (curve.CurveType == Models.FittedCurveType.Second)
                return curve.Coefficients[0];

            throw new NotSupportedException();
        }

        public static double GetBackgroundIntensity(Models.FittedCurve curve)
        {
            if (curve.CurveType == Models.FittedCurveType.Second)
                return curve.Coefficients[2];

            throw new NotSupportedException();
        }
    }
}
