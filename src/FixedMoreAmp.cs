/*
 * Works on one fluorescence curve given as one value per cycle. SearchEndPoint smooths a separate
 * array twice and returns the last index if the middle of the curve rises close to a straight
 * line. Otherwise it scans first and second differences to pick an end index. Fitting flattens the
 * values before first_amp_cycle when their spread is large enough, replacing them with a line or a
 * clamp value fitted to the five points nearest the value at first_amp_cycle - 1.
 */
using System;
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.Algorithms
{
    public static class FixedMoreAmp
    {
        /// <summary>
        /// Sorts in place by ascending distance of Y from delta, so the closest points come first.
        /// Because the test is &gt;=, a later point with an equal distance is moved forward.
        /// </summary>
        private static void sortPointF(PointF[] p, double delta)
        {
            int num = p.Length;

            for (int j = 0; j < num - 1; j++)
            {
                double ta = Math.Abs(p[j].Y - delta);
                for (int k = j + 1; k < num; k++)
                {
                    double tb = Math.Abs(p[k].Y - delta);
                    if (ta >= tb)
                    {
                        PointF rst = p[j];
                        p[j] = p[k];
                        p[k] = rst;
                        ta = tb;
                    }
                }
            }
        }

        public static short SearchEndPoint(double[] new_flr)
        {
            // ToArray gives a separate array for the two smoothing passes, so new_flr is not
            // passed to them.
            double[] _FLR = new_flr.ToArray();

            for (int s = 0; s < 2; ++s)
            {
                CurveSmoothFitting.Fitting(_FLR);
            }

            int Index=0;
            if (_FLR.Count() > (9))
            {
                // With more than 9 values, 3 are dropped at each end and the Pearson correlation
                // of the rest against 0, 1, 2, … is computed. For example, 12 values leave 6
                // points at X 0 to 5.
                var point = _FLR.Skip(3).Take(_FLR.Count() - 6).Select(x => new PointF(Index++, (float)x)).ToArray();
                float sxx = 0;
                float sxy = 0;
                float syy = 0;
                float meanX = point.Average(x => x.X);
                float meanY = point.Average(x => x.Y);
                foreach (PointF p1 in point)
                {
                    sxy += (p1.X - meanX) * (p1.Y - meanY);
                    sxx += (p1.X - meanX) * (p1.X - meanX);
                    syy += (p1.Y - meanY) * (p1.Y - meanY);
                }
                float R = sxy / (float)(Math.Sqrt(sxx * syy));
                // A flat middle gives 0/0, which is NaN, so the test fails and the derivative scan
                // runs.
                if (R > 0.98)
                    return (short)(_FLR.Count()-1);
            }
            
            short endpoint = (short)(_FLR.Count() - 1);

            int nCount;
            nCount = _FLR.Length;

            // fdy[i] and sdy[i] are forward first and second differences, so they hold one and two
            // fewer entries than the curve.
            double[] fdy = new double[nCount - 1];
            double[] sdy = new double[nCount - 2];
            //获取一阶导数
            for (int i = 0; i < nCount - 1; ++i)
            {
                fdy[i] = _FLR[i + 1] - _FLR[i];
            }
            //获取二阶导数
            for (int i = 0; i < nCount-2; ++i)
            {
                sdy[i] = fdy[i + 1] - fdy[i];
            }
            int cycleIndex=0;
            //最大值1阶求导
            double fdmax=fdy.Max();
            //最大值2阶求导
            double sdmax = sdy.Max();
            sdmax = 0;

            // The constructor arguments are evaluated left to right, so cycleIndex++ has already
            // run when fdy is indexed. The -1 brings the index back to i.
            point_sd[] pointarray = sdy.Select(x=> new point_sd(cycleIndex++,x,fdy[cycleIndex-1])).ToArray();
            // Candidates are indices where both differences are positive, tried from the largest
            // second difference down.
            point_sd[] searchendpointarray = pointarray.Where(x => x.Y > sdmax && x.fd_Y > 0).ToArray().OrderByDescending(x => x.Y).ToArray();

            bool IsFindEPC = false;

            // Curves of 7 values or fewer skip the scan and return the last index.
            if (nCount > 7)
            {
                for (int i=0; i < searchendpointarray.Count(); i++)
                {
                    int end_point = searchendpointarray[i].X;
                    if (end_point < 3)
                        continue;

                    // These are the smallest differences before the candidate. If both exceed 20,
                    // the curve rises steeply from the start and the result is index 2.
                    double sdend = sdy.Take(end_point).Min();
                    double fdend = fdy.Take(end_point).Min();
                    if (sdend > 20 && fdend > 20)
                    {
                        endpoint = 2;
                        IsFindEPC = true;
                        break;
                    }
                    // Walks back from just before the candidate down to index 2, so j - 2 never
                    // goes below 0. The first j that passes its branch's test becomes the end
                    // point.
                    for (int j = end_point - 1; j > 1; j--)
                    {
                        // When all earlier differences are positive, j qualifies if any listed
                        // pair of neighbouring differences lies within 5 of each other.
                        if(sdend>0 && fdend >0)
                        {
                            if (sdy[j - 1] < 5 && sdy[j - 2] < 5
                                || Math.Abs(fdy[j] - fdy[j - 1]) < 5
                                || Math.Abs(fdy[j - 1] - fdy[j - 2]) < 5
                                || Math.Abs(fdy[j] - sdy[j]) < 5
                                || Math.Abs(fdy[j - 1] - sdy[j - 1]) < 5)
                            {
                                endpoint = (short)j;
                                IsFindEPC = true;
                                break;
                            }
                        }
                        else
                        {
                            // Otherwise j needs positive sdy at j and j - 1, plus a sign change in
                            // sdy or fdy or two first differences below 10. It also needs a small
                            // or negative slope and an index above 3.
                            if (sdy[j - 1] * sdy[j - 2] < 0 && sdy[j - 1] > 0 && sdy[j] > 0 ||
                            sdy[j - 1] > 0 && sdy[j] > 0 && fdy[j] * fdy[j - 1] < 0 && fdy[j] > 0 ||
                            sdy[j - 1] > 0 && sdy[j] > 0 && fdy[j - 1] < 10 && fdy[j - 2] < 10)
                            {
                                if (fdy[j] < 10 || fdy[j] < fdmax * 0.2 || fdy[j - 1] < 0)
                                {
                                    if (j > 3)
                                    {
                                        endpoint = (short)j;
                                        IsFindEPC = true;
                                        break;
                                    }
                                }
                            }
                        }
                        
                    }
                    if (IsFindEPC)
                    {
                        break;
                    }
                }
            }
            return endpoint;
        }

        /// <summary>
        /// Fills cflrorign from flrorign with DeepClone, may rewrite its first first_amp_cycle
        /// values, and returns it. first_amp_cycle must lie between 1 and the array length, because
        /// index first_amp_cycle - 1 is read.
        /// </summary>
        public static double[] Fitting(double[] flrorign, short first_amp_cycle)
        {
            int cycleIndex = 1;
            double[] cflrorign = flrorign.DeepClone();
            double max = cflrorign.Max();
            double min = cflrorign.Min();
            double average = cflrorign.Average();

            double sum1 = 0;
            for (int j = 0; j < first_amp_cycle; j++)
            {
                sum1 = sum1 + (cflrorign[j] - average) * (cflrorign[j] - average);
            }
            // Measures the spread of the baseline values around the whole-curve mean, scaled by
            // the curve range. For example, a range of 100, sum1 of 25 and 26 values give
            // sqrt(25/25)/100 = 0.01, so the curve is returned unchanged.
            double standard_deviation = Math.Sqrt(sum1 / (cflrorign.Length - 1)) / (max - min);

            // The negated test also returns unchanged on NaN, as with a flat curve where max
            // equals min.
            if (!(standard_deviation > 0.02))
            {
                return cflrorign;
            }

            PointF[] pf1 = cflrorign.Select(x => new PointF(cycleIndex++, (float)x)).ToArray();
            // The reference value is the last cycle before amplification.
            double delta = cflrorign[first_amp_cycle - 1];

            sortPointF(pf1, delta);

            if (pf1.Length < 5)
            {
                return cflrorign;
            }

            // The five points whose Y is closest to delta, from any cycle, form the fit.
            PointF[] p = pf1.Take(5).ToArray();

            float sxx = 0;
            float sxy = 0;
            float syy = 0;
            float meanX = p.Average(x => x.X);
            float meanY = p.Average(x => x.Y);

            foreach (PointF pf in p)
            {
                sxy += (pf.X - meanX) * (pf.Y - meanY);
                sxx += (pf.X - meanX) * (pf.X - meanX);
                syy += (pf.Y - meanY) * (pf.Y - meanY);
            }
            // B is the least-squares slope of those five points.
            float B = sxy / sxx;
            double clampValue = 0;
            // A slope beyond ±0.0349 clamps the baseline to the lowest Y (falling) or highest Y
            // (rising) of the five. A shallower slope keeps the line.
            if (B <= -0.0349)
            {
                clampValue = p.Min(x => x.Y);
            }
            else if (B >= 0.0349)
            {
                clampValue = p.Max(x => x.Y);
            }
            else
            {
                clampValue = 0;
            }
            if (clampValue == 0)
            {
                // The intercept meanY - meanX * B makes the line pass through the mean of the five
                // points.
                for (int j = 0; j < first_amp_cycle; j++)
                {
                    // X is 1-based in the fit, so cycle j sits at X = j + 1.
                    cflrorign[j] = B * (j + 1) + meanY - meanX * B;
                }
            }
            else
            {
                for (int j = 0; j < first_amp_cycle; j++)
                {
                    cflrorign[j] = clampValue;
                }
            }
            return cflrorign;
        }
    }
}
