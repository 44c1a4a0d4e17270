/*
 * Stand-in for the instrument maker's native library alg02.dll, which can't be had here.
 * Written from its callers in src/Melt (A02Melt.cs, MeltAnalysisAlgorithmForTarget.cs).
 *
 * FittingMeltCurve interpolates the melt curve with a natural cubic spline and writes the
 * derivative -dF/dT at resultStep points per temperature interval (resultStep = the interval in
 * tenths of a degree, 1 to 10). From offset count*10 it writes the peaks of that derivative as
 * (temperature, height) pairs, tallest first, ended by 0. With the control parameters in use,
 * peaks below MinTm, narrower than MinWidth or wider than MaxWidth (full width at half height) are
 * dropped, and a peak closer than PeakSpace to a taller one is merged into it. PeakCloseFactor,
 * max_b and the raw-data flag are not used.
 */
#include <math.h>
#include <stdlib.h>

typedef struct
{
    double temp, height, width;
} Peak;

/* Second derivatives m of the natural cubic spline through (x, y). */
static void spline(const double *x, const double *y, int n, double *m)
{
    double *c = malloc(sizeof(double) * n), *d = malloc(sizeof(double) * n);
    m[0] = m[n - 1] = 0;
    c[0] = 0;
    d[0] = 0;
    for (int i = 1; i < n - 1; i++)
    {
        double h0 = x[i] - x[i - 1], h1 = x[i + 1] - x[i];
        double rhs = 6 * ((y[i + 1] - y[i]) / h1 - (y[i] - y[i - 1]) / h0);
        double diag = 2 * (h0 + h1) - h0 * c[i - 1];
        c[i] = h1 / diag;
        d[i] = (rhs - h0 * d[i - 1]) / diag;
    }
    for (int i = n - 2; i > 0; i--)
        m[i] = d[i] - c[i] * m[i + 1];
    free(c);
    free(d);
}

/* dF/dT of the spline at t within interval i. */
static double slope(const double *x, const double *y, const double *m, int i, double t)
{
    double h = x[i + 1] - x[i], a = (x[i + 1] - t) / h, b = (t - x[i]) / h;
    return (y[i + 1] - y[i]) / h + h * (-(3 * a * a - 1) * m[i] + (3 * b * b - 1) * m[i + 1]) / 6;
}

static int by_height(const void *a, const void *b)
{
    double d = ((const Peak *)b)->height - ((const Peak *)a)->height;
    return d > 0 ? 1 : d < 0 ? -1 : 0;
}

void FittingMeltCurve(const double *temps, const double *intensities, int count, const double *controlParams,
                      double *result, double max_b, int SelvaLorCy5_If)
{
    (void)max_b;
    (void)SelvaLorCy5_If;
    if (count < 3)
    {
        result[count * 10] = 0;
        return;
    }

    int step = (int)lround(fabs(temps[1] - temps[0]) * 10);
    if (step >= 10) step = 10;
    if (step < 1) step = 1;

    double *m = malloc(sizeof(double) * count);
    spline(temps, intensities, count, m);
    int points = (count - 1) * step + 1;
    double *t = malloc(sizeof(double) * points);
    for (int i = 0; i < count - 1; i++)
        for (int j = 0; j < step; j++)
        {
            double x = temps[i] + (temps[i + 1] - temps[i]) * j / step;
            t[i * step + j] = x;
            result[i * step + j] = -slope(temps, intensities, m, i, x);
        }
    t[points - 1] = temps[count - 1];
    result[points - 1] = -slope(temps, intensities, m, count - 2, temps[count - 1]);
    free(m);

    /* Local maxima of the derivative, refined by a parabola through the three points. */
    Peak *peaks = malloc(sizeof(Peak) * points);
    int n = 0;
    for (int i = 1; i < points - 1; i++)
    {
        double y0 = result[i - 1], y1 = result[i], y2 = result[i + 1];
        if (!(y1 > 0 && y1 > y0 && y1 >= y2))
            continue;
        double den = y0 - 2 * y1 + y2, off = den < 0 ? 0.5 * (y0 - y2) / den : 0;
        double dx = t[i + 1] - t[i];
        Peak p = { t[i] + off * dx, y1 - 0.25 * (y0 - y2) * off, 0 };
        int l = i, r = i;
        while (l > 0 && result[l] > y1 / 2) l--;
        while (r < points - 1 && result[r] > y1 / 2) r++;
        p.width = t[r] - t[l];
        peaks[n++] = p;
    }
    free(t);
    qsort(peaks, n, sizeof(Peak), by_height);

    int used = controlParams[0] != 0;
    double minTm = controlParams[1], maxWidth = controlParams[2], minWidth = controlParams[3];
    double peakSpace = controlParams[4];
    int kept = 0, max = 19; /* pairs that fit the 40 values behind the derivative, with the end */
    double *out = result + count * 10;
    for (int i = 0; i < n && kept < max; i++)
    {
        Peak p = peaks[i];
        if (used)
        {
            if (p.temp < minTm || p.width < minWidth || (maxWidth > 0 && p.width > maxWidth))
                continue;
            int close = 0;
            for (int k = 0; k < kept; k++)
                if (fabs(out[k * 2] - p.temp) < peakSpace) close = 1;
            if (close)
                continue;
        }
        out[kept * 2] = p.temp;
        out[kept * 2 + 1] = p.height;
        kept++;
    }
    out[kept * 2] = 0;
    free(peaks);
}
