using System;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Algorithms.Functions;
using Qualero.LineGene.Algorithms.Melt;
using Qualero.LineGene.Models;
using SolveSL;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class HelperTests
    {
        [Fact]
        public void LinearSystems()
        {
            // Solution (1, 2, 3).
            var a = new Matrix(new[] { 2.0, 1, 0, 1, 3, 1, 0, 1, 2 }, 3, 3);
            var x = new Matrix();
            Assert.Equal(1, solvels.Solves(a, new[] { 4.0, 10, 8 }, ref x));
            Assert.Equal(1, x[0, 0], 9);
            Assert.Equal(2, x[1, 0], 9);
            Assert.Equal(3, x[2, 0], 9);
            var identity = Matrix.MatrixMultiply(a, a.Inverse());
            Assert.Equal(1, identity[1, 1], 9);
            Assert.Equal(0, identity[0, 2], 9);

            // A negative pivot counts as well as a positive one.
            Assert.Equal(1, solvels.Solves(new Matrix(new[] { -2.0, 0, 0, 0, 3, 0, 0, 0, 4 }, 3, 3), new[] { 2.0, 3, 4 }, ref x));
            Assert.Equal(-1, x[0, 0], 9);

            // Dependent rows: no unique solution, whether the system is consistent or not.
            var singular = new Matrix(new[] { 1.0, 2, 2, 4 }, 2, 2);
            Assert.Equal(0, solvels.Solves(singular, new[] { 1.0, 2 }, ref x));
            Assert.Equal(0, solvels.Solves(singular, new[] { 1.0, -3 }, ref x));

            // Its null space is spanned by (-2, 1), and the matrix itself is left as it was.
            var nullSpace = Matrix.matlab_null(singular);
            Assert.Equal(-2, nullSpace[0, 0], 9);
            Assert.Equal(1, nullSpace[1, 0], 9);
            Assert.Equal(4, singular[1, 1]);
        }

        /// <summary>
        /// Seeds from the first and the last point, so the run does not depend on chance.
        /// </summary>
        private class FirstAndLastSeeds : KMeansClustering
        {
            protected override void InitializeMeans()
            {
                Means[0] = RawPoints[0];
                Means[1] = RawPoints[RawPoints.Length - 1];
            }
        }

        [Fact]
        public void KMeansClustering()
        {
            var points = new[] { new PointF(0, 0), new PointF(1, 0), new PointF(6, 6), new PointF(9, 10), new PointF(10, 10) };
            var kMeans = new FirstAndLastSeeds();

            kMeans.Clustering(points, 2);

            Assert.Equal(new[] { 0, 0, 1, 1, 1 }, kMeans.PointAssigns);
            Assert.Equal(0.5f, kMeans.Means[0].X, 4);
            Assert.Equal(25f / 3, kMeans.Means[1].X, 4);

            // With random seeds and k equal to the number of points, every point is its own cluster.
            var own = new KMeansClustering();
            own.Clustering(points, points.Length);
            Assert.All(points.Select((p, i) => (p, i)), x => Assert.Equal(x.p, own.Means[own.PointAssigns[x.i]]));
        }

        [Fact]
        public void FittedCurveEvaluation()
        {
            var curve = new FittedCurve
            {
                CurveType = FittedCurveType.FiveParameterLogistic,
                Coefficients = new[] { 20.0, -1, 100, 1100, 2, 1, 0, 0 },
            };

            // Halfway between A and D at x0, plus the slope term.
            Assert.Equal(640, new FittedCurveFunction(curve).GetY(20), 9);
            curve.CurveType = FittedCurveType.Second;
            Assert.Throws<NotImplementedException>(() => new FittedCurveFunction(curve).GetY(20));
        }

        [Fact]
        public void SmoothingAndFittingHelpers()
        {
            var line = LinearLeastSquareMethod.Fitting(new[] { new PointF(1, 5), new PointF(2, 7), new PointF(3, 9) });
            Assert.Equal(2f, line.Slope, 4);
            Assert.Equal(3f, line.Intercept, 4);

            double[] xs = { 0, 1, 2, 3, 4 };
            var parabola = SecondDegreeCurveFitting.Fitting(xs, xs.Select(x => 2 * x * x - x + 1).ToArray(), 0, 5);
            Assert.Equal(2, parabola.A, 6);
            Assert.Equal(-1, parabola.B, 6);
            Assert.Equal(1, parabola.C, 6);

            // A Gaussian peak of height 500 sampled around its centre.
            Assert.Equal(500, ExponentialFittingPeak.Fitting(Enumerable.Range(-3, 7).Select(i => 500 * Math.Exp(-0.1 * i * i)).ToArray()), 6);

            // The natural spline through 0, 1, 0, 1, 0, 1: the slope stays continuous at the inner
            // points.
            int n = 6;
            double[] b = new double[n], c = new double[n], d = new double[n];
            A02Melt.Spline_new(n, Enumerable.Range(0, n).Select(i => (double)i).ToArray(), Enumerable.Range(0, n).Select(i => i % 2.0).ToArray(), b, c, d);
            for (int i = 0; i < n - 2; i++)
                Assert.Equal(b[i + 1], b[i] + 2 * c[i] + 3 * d[i], 9);
            // The same points given from the right end give the same curvature at the inner points.
            double[] b2 = new double[n], c2 = new double[n], d2 = new double[n];
            A02Melt.Spline_new(n, Enumerable.Range(0, n).Select(i => (double)(n - 1 - i)).ToArray(), Enumerable.Range(0, n).Select(i => (n - 1 - i) % 2.0).ToArray(), b2, c2, d2);
            for (int i = 1; i < n - 1; i++)
                Assert.Equal(c[n - 1 - i], c2[i], 9);

            // Smoothing leaves a straight line nearly straight.
            var straight = Enumerable.Range(0, 20).Select(i => 100.0 + 10 * i).ToArray();
            CurveSmoothFitting.SmoothCurve(straight);
            Assert.InRange(straight[10], 199.5, 200.5);

            Assert.Equal(1, IntensityHelper.Round(0.4));
            Assert.Equal(12.35, IntensityHelper.Round(12.346), 6);
        }
    }
}
