/*
 * Stand-in for the instrument maker's native library alg01.dll, which can't be had here.
 * Written from the callers in src/Commons (Alg01.cs, SCurveFittingAlg.cs, BestThresholdCaliArg.cs).
 *
 * FittingSCurve fits y = A + (D - A) / (1 + e^(k(x - x0)))^v + S*x to a well's cycle intensities
 * (x = 1-based cycle) by Levenberg-Marquardt, writes the fitted values back and reports the
 * coefficients, the knee (largest second derivative), the flat baseline cycles, the baseline
 * level and the efficiency. CalculateBestThreshold picks a threshold in the exponential phase of
 * all amplifying curves; CalculateBestThreshold_STD the threshold whose standard curve is the
 * straightest.
 */
#include <math.h>
#include <string.h>

#define NP 6 /* x0, k, A, D, S, v */
#define FIVE_PARAMETER_LOGISTIC 1 /* Models.FittedCurveType.FiveParameterLogistic */
#define NO_AMPLIFICATION_END 0

typedef struct
{
    double Coefficient1, Coefficient2, Coefficient3, Coefficient4;
    double Coefficient5, Coefficient6, Coefficient7, Coefficient8;
    int UsedMethod;
    double Efficiency;
    double KneeCycle;
    int BaselineStartCycle;
    int BaselineEndCycle;
    double LinregBaseline;
} SCurveFittingResult;

static double model(const double *p, double x)
{
    double e = p[1] * (x - p[0]);
    if (e > 700) e = 700;
    if (e < -700) e = -700;
    return p[2] + (p[3] - p[2]) / pow(1 + exp(e), p[5]) + p[4] * x;
}

/* The sigmoid part alone, as a fraction of its height. */
static double rise(const double *p, double x)
{
    double e = p[1] * (x - p[0]);
    if (e > 700) e = 700;
    if (e < -700) e = -700;
    return 1 / pow(1 + exp(e), p[5]);
}

static double cost(const double *p, const double *y, int n)
{
    double s = 0;
    for (int i = 0; i < n; i++)
    {
        double r = y[i] - model(p, i + 1);
        s += r * r;
    }
    return s;
}

/* Solves a (m x m, row-major) * x = b by Gaussian elimination with partial pivoting. */
static int solve(double *a, double *b, double *x, int m)
{
    for (int c = 0; c < m; c++)
    {
        int piv = c;
        for (int r = c + 1; r < m; r++)
            if (fabs(a[r * m + c]) > fabs(a[piv * m + c])) piv = r;
        if (fabs(a[piv * m + c]) < 1e-300) return 0;
        if (piv != c)
        {
            for (int k = 0; k < m; k++)
            {
                double t = a[c * m + k]; a[c * m + k] = a[piv * m + k]; a[piv * m + k] = t;
            }
            double t = b[c]; b[c] = b[piv]; b[piv] = t;
        }
        for (int r = c + 1; r < m; r++)
        {
            double f = a[r * m + c] / a[c * m + c];
            for (int k = c; k < m; k++) a[r * m + k] -= f * a[c * m + k];
            b[r] -= f * b[c];
        }
    }
    for (int r = m - 1; r >= 0; r--)
    {
        double s = b[r];
        for (int k = r + 1; k < m; k++) s -= a[r * m + k] * x[k];
        x[r] = s / a[r * m + r];
    }
    return 1;
}

/* Levenberg-Marquardt over the parameters whose mask is set. */
static void fit(double *p, const int *mask, const double *y, int n)
{
    int idx[NP], m = 0;
    for (int j = 0; j < NP; j++)
        if (mask[j]) idx[m++] = j;

    double lambda = 1e-3, c = cost(p, y, n);
    for (int iter = 0; iter < 300; iter++)
    {
        double jtj[NP * NP] = { 0 }, jtr[NP] = { 0 };
        for (int i = 0; i < n; i++)
        {
            double x = i + 1, g[NP];
            double r = y[i] - model(p, x);
            for (int a = 0; a < m; a++)
            {
                int j = idx[a];
                double h = 1e-6 * (fabs(p[j]) > 1 ? fabs(p[j]) : 1), save = p[j];
                p[j] = save + h;
                double fp = model(p, x);
                p[j] = save - h;
                double fm = model(p, x);
                p[j] = save;
                g[a] = (fp - fm) / (2 * h);
            }
            for (int a = 0; a < m; a++)
            {
                jtr[a] += g[a] * r;
                for (int b = 0; b < m; b++) jtj[a * m + b] += g[a] * g[b];
            }
        }

        int improved = 0;
        while (lambda < 1e12)
        {
            double a[NP * NP], b[NP], d[NP], q[NP];
            memcpy(a, jtj, sizeof(a));
            memcpy(b, jtr, sizeof(b));
            for (int k = 0; k < m; k++) a[k * m + k] += lambda * (jtj[k * m + k] > 1e-12 ? jtj[k * m + k] : 1e-12);
            memcpy(q, p, sizeof(q));
            if (solve(a, b, d, m))
            {
                for (int k = 0; k < m; k++) q[idx[k]] += d[k];
                if (q[5] < 0.05) q[5] = 0.05;
                if (q[5] > 20) q[5] = 20;
                double cq = cost(q, y, n);
                if (isfinite(cq) && cq < c)
                {
                    double gain = (c - cq) / (c > 1e-300 ? c : 1e-300);
                    memcpy(p, q, sizeof(q));
                    c = cq;
                    lambda /= 10;
                    improved = gain > 1e-12;
                    break;
                }
            }
            lambda *= 10;
        }
        if (!improved) break;
    }
}

static double mean(const double *v, int n)
{
    double s = 0;
    for (int i = 0; i < n; i++) s += v[i];
    return n > 0 ? s / n : 0;
}

void FittingSCurve(double *values, int count, SCurveFittingResult *result)
{
    memset(result, 0, sizeof(*result));
    result->UsedMethod = FIVE_PARAMETER_LOGISTIC;
    if (count < 7)
        return;

    /* Start: the first cycles as baseline A, the last as plateau D, x0 where half is reached. */
    double a0 = mean(values, 3), d0 = mean(values + count - 3, 3);
    double x0 = count / 2.0;
    for (int i = 1; i < count; i++)
        if ((values[i] - a0) >= (d0 - a0) / 2 && (values[i - 1] - a0) < (d0 - a0) / 2)
        {
            x0 = i + 0.5;
            break;
        }
    double p[NP] = { x0, -1, a0, d0, 0, 1 };
    int logistic[NP] = { 1, 1, 1, 1, 1, 0 }, all[NP] = { 1, 1, 1, 1, 1, 1 };
    fit(p, logistic, values, count);
    fit(p, all, values, count);

    double sigma = sqrt(cost(p, values, count) / (count - NP));
    double height = p[3] - p[2];

    /* The knee: the fitted curve's largest second derivative within the run. */
    double knee = 0, best = -INFINITY, h = 0.01;
    for (double x = 1 + h; x < count - h; x += h)
    {
        double d2 = (model(p, x + h) - 2 * model(p, x) + model(p, x - h)) / (h * h);
        if (d2 > best)
        {
            best = d2;
            knee = x;
        }
    }

    double base = fabs(p[2] + p[4] * count / 2.0);
    int amplified = isfinite(height) && p[1] < 0 && height > 10 * sigma && height > 0.05 * base
        && knee > 1 + h && knee < count - 2 * h && p[0] < count + 2;

    result->Coefficient1 = p[0];
    result->Coefficient2 = p[1];
    result->Coefficient3 = p[2];
    result->Coefficient4 = p[3];
    result->Coefficient5 = p[4];
    result->Coefficient6 = p[5];
    result->Coefficient7 = p[4];
    result->Coefficient8 = sigma;

    if (amplified)
    {
        /* The flat start: the cycles where the rise is below 1% of its height. */
        int end = 0;
        for (int c = 1; c <= count; c++)
            if (rise(p, c) < 0.01) end = c;
        int start = end >= 5 ? 3 : 1;
        if (end < 1) end = 1;
        result->KneeCycle = knee;
        result->BaselineStartCycle = start;
        result->BaselineEndCycle = end;
        result->LinregBaseline = p[2] + p[4] * (start + end) / 2.0;
        result->Efficiency = (exp(-p[1] * p[5]) - 1) * 100;
    }
    else
    {
        result->BaselineStartCycle = 3;
        result->BaselineEndCycle = NO_AMPLIFICATION_END;
        result->LinregBaseline = mean(values, count);
    }

    for (int i = 0; i < count; i++)
        values[i] = model(p, i + 1);
}

/* The first cycle (1-based, interpolated on a log scale) where a curve crosses the threshold. */
static double crossing(const double *curve, int count, double threshold)
{
    for (int i = 0; i < count - 1; i++)
        if (curve[i] <= threshold && curve[i + 1] >= threshold)
        {
            if (curve[i] <= 0 || curve[i] == curve[i + 1])
                return i + 1;
            return i + 1 + (log10(threshold) - log10(curve[i])) / (log10(curve[i + 1]) - log10(curve[i]));
        }
    return 0;
}

/* The spread of the baseline cycles of all curves, and the smallest and median plateau of the
 * amplifying ones. */
static void levels(const SCurveFittingResult *results, const double *fluorescence, int wellCount, int cycleCount,
                   double *noise, double *minPlateau, double *medianPlateau)
{
    double plateaus[wellCount > 0 ? wellCount : 1];
    double sum = 0, sum2 = 0;
    int n = 0, np = 0;
    for (int w = 0; w < wellCount; w++)
    {
        const double *curve = fluorescence + (long)w * cycleCount;
        int from = 0, to = cycleCount;
        if (results[w].KneeCycle > 0)
        {
            double max = curve[0];
            for (int i = 1; i < cycleCount; i++) if (curve[i] > max) max = curve[i];
            plateaus[np++] = max;
            from = results[w].BaselineStartCycle - 1;
            to = results[w].BaselineEndCycle;
        }
        for (int i = from < 0 ? 0 : from; i < to && i < cycleCount; i++)
        {
            sum += curve[i];
            sum2 += curve[i] * curve[i];
            n++;
        }
    }
    double m = n > 0 ? sum / n : 0;
    *noise = n > 1 ? sqrt(fabs(sum2 - n * m * m) / (n - 1)) : 0;
    for (int i = 1; i < np; i++)
        for (int j = i; j > 0 && plateaus[j] < plateaus[j - 1]; j--)
        {
            double t = plateaus[j]; plateaus[j] = plateaus[j - 1]; plateaus[j - 1] = t;
        }
    *minPlateau = np > 0 ? plateaus[0] : 0;
    *medianPlateau = np > 0 ? plateaus[np / 2] : 0;
}

/* The threshold is returned in fiftieths of an intensity, as the caller scales it by 50. */
int CalculateBestThreshold(const SCurveFittingResult *results, const double *fluorescence, int wellCount,
                           int cycleCount, double *threshold)
{
    double noise, minPlateau, medianPlateau;
    levels(results, fluorescence, wellCount, cycleCount, &noise, &minPlateau, &medianPlateau);
    double t = 0.1 * medianPlateau;
    if (t < 10 * noise) t = 10 * noise;
    *threshold = t / 50;
    return medianPlateau > 0 ? 0 : 1;
}

int CalculateBestThreshold_STD(const SCurveFittingResult *results, const double *concentrations,
                               const double *fluorescence, int wellCount, int cycleCount, double *threshold)
{
    double noise, minPlateau, medianPlateau;
    levels(results, fluorescence, wellCount, cycleCount, &noise, &minPlateau, &medianPlateau);
    double low = 10 * noise, high = 0.5 * minPlateau;
    if (low <= 0) low = high / 1000;
    if (!(high > low))
        return 1;

    /* Tries thresholds spaced evenly on a log scale and keeps the one whose Ct values lie best on
     * a line against log10 of the concentration. */
    double bestR2 = -1, best = 0;
    for (int s = 0; s <= 100; s++)
    {
        double t = low * pow(high / low, s / 100.0);
        double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
        int n = 0;
        for (int w = 0; w < wellCount; w++)
        {
            double ct = crossing(fluorescence + (long)w * cycleCount, cycleCount, t);
            if (ct <= 0 || concentrations[w] <= 0) continue;
            double x = log10(concentrations[w]);
            sx += x; sy += ct; sxx += x * x; syy += ct * ct; sxy += x * ct;
            n++;
        }
        if (n < 3) continue;
        double vx = sxx - sx * sx / n, vy = syy - sy * sy / n, cxy = sxy - sx * sy / n;
        if (vx <= 0 || vy <= 0) continue;
        double r2 = cxy * cxy / (vx * vy);
        if (r2 > bestR2)
        {
            bestR2 = r2;
            best = t;
        }
    }
    if (bestR2 < 0)
        return 1;
    *threshold = best;
    return 0;
}
