/*
 * Stand-in for the instrument maker's native library alg03.dll, which can't be had here.
 * Written from its callers in src/Relative (Alg03RQ.cs, RelativeAnalysisTargetAlg.cs).
 *
 * Calculate_sd takes one sample's replicates of the target gene and of each reference gene, laid
 * out [n, values..., gene count, (n, values...)...]. With Alg 1 (delta Ct) the values are Ct and
 * it gives the mean and SD of Ct(target) - Ct(references); otherwise they are concentrations and
 * it gives the normalized quantity target / references and its SD. The rest of the buffer carries
 * what CalculateRQ needs. CalculateRQ compares a sample with the reference sample: delta-delta Ct
 * (unk less cmp), RQ = 2^-ddCt (or the quotient of normalized quantities), and RQ min/max from
 * StandardDeviations SDs or from the confidence level of the list {95, 97, 99, 99.5, 99.7, 99.9}.
 */
#include <math.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct
{
    int Alg, TubeKind, ErrBarKind, ConfidenceLevel, StandardDeviations;
} RqSetting;

typedef struct
{
    double Mean, SD, SE, RQ, RQMin, RQMax, DeltaDeltaCt;
} RqResult;
#pragma pack(pop)

/* Buffer slots: 0 mean, 1 SD, 2 Alg, 3 ErrBarKind, 4 confidence index, 5 StandardDeviations,
 * 6 target replicate count; from 11 on, n, mean and SD of each gene. */
enum { MEAN, SD, ALG, ERR_BAR_KIND, CONFIDENCE, STANDARD_DEVIATIONS, COUNT, GENES = 11 };

static void stats(const double *v, int n, double *mean, double *sd)
{
    double s = 0, q = 0;
    for (int i = 0; i < n; i++) s += v[i];
    *mean = n > 0 ? s / n : 0;
    for (int i = 0; i < n; i++) q += (v[i] - *mean) * (v[i] - *mean);
    *sd = n > 1 ? sqrt(q / (n - 1)) : 0;
}

int Calculate_sd(const RqSetting *setting, const double *data, int sampleLength, const double *deltact_m,
                 const double *eff, double *result_sd)
{
    (void)deltact_m;
    (void)eff;
    int pos = 0, genes = 0;
    double goiMean, goiSd, refMean = 0, refVar = 0;
    int goiCount = (int)data[pos++];
    stats(data + pos, goiCount, &goiMean, &goiSd);
    pos += goiCount;
    int hkgCount = (int)data[pos++];

    memset(result_sd, 0, sizeof(double) * ((1 + hkgCount) * 3 + GENES));
    result_sd[GENES] = goiCount;
    result_sd[GENES + 1] = goiMean;
    result_sd[GENES + 2] = goiSd;
    for (int h = 0; h < hkgCount && pos < sampleLength; h++)
    {
        int n = (int)data[pos++];
        double m, s;
        stats(data + pos, n, &m, &s);
        pos += n;
        genes++;
        result_sd[GENES + genes * 3] = n;
        result_sd[GENES + genes * 3 + 1] = m;
        result_sd[GENES + genes * 3 + 2] = s;
        if (setting->Alg == 1)
        {
            refMean += m;
            refVar += s * s;
        }
        else
        {
            /* Reference quantities are combined by their geometric mean; SDs as relative. */
            refMean += log(m);
            refVar += m > 0 ? (s / m) * (s / m) : 0;
        }
    }
    if (genes == 0)
        return 1;

    if (setting->Alg == 1)
    {
        double ref = refMean / genes, refSd = sqrt(refVar) / genes;
        result_sd[MEAN] = goiMean - ref;
        result_sd[SD] = sqrt(goiSd * goiSd + refSd * refSd);
    }
    else
    {
        double ref = exp(refMean / genes), refCv = sqrt(refVar) / genes;
        double goiCv = goiMean > 0 ? goiSd / goiMean : 0;
        result_sd[MEAN] = ref > 0 ? goiMean / ref : 0;
        result_sd[SD] = result_sd[MEAN] * sqrt(goiCv * goiCv + refCv * refCv);
    }
    result_sd[ALG] = setting->Alg;
    result_sd[ERR_BAR_KIND] = setting->ErrBarKind;
    result_sd[CONFIDENCE] = setting->ConfidenceLevel;
    result_sd[STANDARD_DEVIATIONS] = setting->StandardDeviations;
    result_sd[COUNT] = goiCount;
    return 0;
}

/* Two-sided quantile of Student's t with df degrees of freedom, by bisection on its CDF, which is
 * integrated by Simpson's rule. */
static double t_quantile(double confidence, int df)
{
    double norm = exp(lgamma((df + 1) / 2.0) - lgamma(df / 2.0)) / sqrt(df * M_PI);
    double lo = 0, hi = 1000, target = confidence / 2;
    for (int it = 0; it < 60; it++)
    {
        double t = (lo + hi) / 2, s = 0;
        int steps = 4000;
        double h = t / steps;
        for (int i = 0; i <= steps; i++)
        {
            double x = i * h, f = norm * pow(1 + x * x / df, -(df + 1) / 2.0);
            s += f * (i == 0 || i == steps ? 1 : (i % 2 ? 4 : 2));
        }
        if (s * h / 3 < target) lo = t;
        else hi = t;
    }
    return (lo + hi) / 2;
}

int CalculateRQ(const double *unk, const double *cmp, RqResult *result)
{
    static const double levels[] = { 95, 97, 99, 99.5, 99.7, 99.9 };
    memset(result, 0, sizeof(*result));
    int n = (int)unk[COUNT];
    result->Mean = unk[MEAN];
    /* The reference sample is a constant of the comparison: the spread is the sample's own. */
    result->SD = unk[SD];
    result->SE = n > 0 ? unk[SD] / sqrt(n) : 0;

    double spread;
    if ((int)unk[ERR_BAR_KIND] == 2)
        spread = unk[STANDARD_DEVIATIONS] * result->SD;
    else
    {
        int level = (int)unk[CONFIDENCE];
        if (level < 0 || level > 5) level = 0;
        spread = n > 1 ? t_quantile(levels[level] / 100, n - 1) * result->SE : 0;
    }

    if ((int)unk[ALG] == 1)
    {
        result->DeltaDeltaCt = unk[MEAN] - cmp[MEAN];
        result->RQ = pow(2, -result->DeltaDeltaCt);
        result->RQMin = pow(2, -(result->DeltaDeltaCt + spread));
        result->RQMax = pow(2, -(result->DeltaDeltaCt - spread));
    }
    else
    {
        double scale = cmp[MEAN] != 0 ? 1 / cmp[MEAN] : 0;
        result->RQ = unk[MEAN] * scale;
        result->DeltaDeltaCt = result->RQ > 0 ? -log2(result->RQ) : 0;
        result->RQMin = (unk[MEAN] - spread) * scale;
        result->RQMax = (unk[MEAN] + spread) * scale;
        if (result->RQMin < 0) result->RQMin = 0;
    }
    return 0;
}
