/* Stand-in for the native LibPQAnalyzer.dll, which can't be had here: it computes the results
   from the caller's samples. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef double *dp;
typedef uint32_t u32;
typedef int64_t i64;

typedef struct {
    u32 samp_rate, fd_frq_max;
    double fd_dev_lmt, harmonic_cal_width;
    int fliterBandType, fliterCutoff1, fliterCutoff2;
} DATA_ATTR_C;

/* over x[a..b), whole cycles: rms, rectified mean scaled to rms, mean, max, min; returns mean(x y) */
static double ui(dp x, dp y, i64 a, i64 b, dp rms, dp mn, dp dc, dp ppk, dp mpk) {
    double s = 0, r = 0, m = 0, p = 0, n = b - a;
    *ppk = *mpk = x[a];
    for (i64 k = a; k < b; k++) {
        s += x[k] * x[k]; r += fabs(x[k]); m += x[k]; p += x[k] * y[k];
        *ppk = fmax(*ppk, x[k]); *mpk = fmin(*mpk, x[k]);
    }
    *rms = sqrt(s / n); *mn = M_PI / (2 * M_SQRT2) * r / n; *dc = m / n;
    return p / n;
}

int cal_power(dp u, dp i, u32 n, int c, i64 *p, int f, dp P, dp S, dp ur, dp ir, dp um, dp im, dp ud, dp id, dp up, dp ump, dp ip, dp imp) {
    if (c < 2 || p[c - 1] <= p[0] || p[c - 1] > n) return -1;
    *P = ui(u, i, p[0], p[c - 1], ur, um, ud, up, ump);
    ui(i, i, p[0], p[c - 1], ir, im, id, ip, imp);
    *S = f == 1 ? *um * *im : f == 2 ? *ud * *id : f == 3 ? *um * *ir : *ur * *ir;
    return 0;
}

int cal_power_only(dp u, dp i, u32 n, int c, i64 *p, int f, dp P, dp S) {
    double d[10];
    return cal_power(u, i, n, c, p, f, P, S, d, d + 1, d + 2, d + 3, d + 4, d + 5, d + 6, d + 7, d + 8, d + 9);
}

int cal_power_ui(dp u, dp i, u32 n, int c, i64 *p, dp ur, dp ir, dp um, dp im, dp ud, dp id, dp up, dp ump, dp ip, dp imp) {
    double d[2];
    return cal_power(u, i, n, c, p, 0, d, d + 1, ur, ir, um, im, ud, id, up, ump, ip, imp);
}

/* without calI, dI is not read and irms, imn stay */
int cal_delta_ui(int calI, dp u, dp i, u32 n, int c, i64 *p, dp ur, dp ir, dp um, dp im) {
    double d[10];
    return cal_power(u, calI ? i : u, n, c, p, 0, d, d + 1, ur, calI ? ir : d + 2, um, calI ? im : d + 3, d + 4, d + 5, d + 6, d + 7, d + 8, d + 9);
}

/* a start: a crossing in the first one's direction, once beyond range on the other side */
int CalcFreq(int zero, int dcOff, double range, u32 fs, dp x, u32 n, i64 *pts, dp freq, int *cnt, uint16_t *slope) {
    double m = 0, a, b, t, t0 = 0;
    int c = 0, d = 0, arm = 0;
    for (int k = 0; dcOff && k < n; k++) m += x[k] / n;
    for (int k = 1; k < n; k++) {
        a = x[k - 1] - m; b = x[k] - m;
        if ((a < 0) != (b < 0) && (!c || ((a < 0) == d && arm))) {
            d = a < 0; arm = 0;
            t = k - 1 + a / (a - b);
            if (c) *freq = fs * c / (t - t0); else t0 = t;
            pts[c++] = k;
        }
        arm |= (d ? -b : b) > range;
    }
    if (zero && c) pts[0] = 0;
    *cnt = c; *slope = d;
    return c < 2 ? -1 : 0;
}

int CalcCycleInfo(dp x, int n, u32 cnt, i64 *start, i64 *end) {
    i64 *p = malloc((n + 1) * sizeof *p);
    double f;
    int c, r = -1;
    uint16_t s;
    CalcFreq(0, 0, 0, 1, x, n, p, &f, &c, &s);
    if ((u32)c > cnt) *start = p[0], *end = p[cnt], r = 0;
    free(p);
    return r;
}

/* bilinear, s = K(1 - 1/z)/(1 + 1/z), of (p0 + p1 s + p2 s²)/(p3 + p4 s + p5 s²) into c */
static void bil(dp p, double K, dp c) {
    int o2 = p[2] || p[5];
    double d[6];
    for (int j = 0; j < 6; j += 3) {
        double a = p[j], b = p[j + 1] * K, e = p[j + 2] * K * K;
        d[j] = a + b + e; d[j + 1] = o2 ? 2 * (a - e) : a - b; d[j + 2] = o2 ? a - b + e : 0;
    }
    for (int j = 0; j < 6; j++) c[j] = d[j] / d[3];
}

/* Butterworth section j of n at w rad/s */
static void bw(dp c, double w, int hp, int j, int n, double K) {
    double p[6] = { hp ? 0 : w * w, 0, hp, w * w, 2 * w * cos((2 * j + 1) * M_PI / (4 * n)), 1 };
    bil(p, K, c);
}

/* m sections, direct form I; section s's last inputs x1[s], x2[s], outputs y1[s], y2[s] */
static double casc(double (*c)[6], int m, double v, dp x1, dp x2, dp y1, dp y2) {
    for (int s = 0; s < m; s++) {
        double *k = c[s], y = k[0] * v + k[1] * x1[s] + k[2] * x2[s] - k[4] * y1[s] - k[5] * y2[s];
        x2[s] = x1[s]; x1[s] = v; y2[s] = y1[s]; v = y1[s] = y;
    }
    return v;
}

int IirFilter(dp x, int n, int fs, uint16_t band, u32 f1, u32 f2, dp y, dp w1, dp w2, dp x1, dp x2) {
    double c[2][6];
    int m = 0;
    if (band < 3 && (2.0 * f1 >= fs || (band == 2 && (2.0 * f2 >= fs || f2 <= f1)))) return -1;
    /* pre-warped; any other band copies */
    if (band == 1 || band == 2) bw(c[m++], 1, 1, 0, 1, 1 / tan(M_PI * f1 / fs));
    if (band == 0 || band == 2) bw(c[m++], 1, 0, 0, 1, 1 / tan(M_PI * (band ? f2 : f1) / fs));
    for (int k = 0; k < n; k++) y[k] = casc(c, m, x[k], x1, x2, w1, w2);
    return 0;
}

u32 testIir(void) {
    u32 e = 0;
    for (int b = 0; b < 3; b++) {
        double x[4000], s[8] = { 0 };
        for (int k = 0; k < 4000; k++) x[k] = 1;
        e += IirFilter(x, 4000, 8000, b, 50, 1000, x, s, s + 2, s + 4, s + 6) || fabs(x[3999] - !b) > 1e-6;
    }
    return e;
}

/* product authorisation: the stand-in always refuses */
u32 call_ele(uint8_t *info, int n) { return 0; }

/* lamp: k, lambda, w1..w4 in Hz; 230 V, 120 V */
static double lamps[2][6] = { { 1.74802, 4.05981, 9.15494, 2.27979, 1.22535, 21.9 }, { 1.6357, 4.167375, 9.077169, 2.939902, 1.394468, 17.31512 } };

/* IEC 61000-4-15 at 128 samples a cycle; frequencies in Hz, so K over 2 pi; filters 1 and 4
   are first order: x2 = x1, y2 = y1 */
int GetPinst2(dp x, u32 n, dp pinst, int f, int vol, dp i1, dp o1, dp i2, dp o2, dp i3, dp o3, dp i4, dp o4, dp iu, dp ou) {
    double *L = lamps[vol == 120], K = 128 * f / M_PI, c[10][6], m = 0;
    double p[4][6] = { { 0, 1, 0, 0.05, 1, 0 }, { 0, L[0] * L[2], 0, L[2] * L[2], 2 * L[1], 1 }, { 1, 1 / L[3], 0, 1, 1 / L[4] + 1 / L[5], 1 / (L[4] * L[5]) }, { 1, 0, 0, 1, 0.6 * M_PI, 0 } };
    if ((f != 50 && f != 60) || (vol != 230 && vol != 120)) return -1;
    for (int j = 0; j < 3; j++) bw(c[j], 0.05, 0, j, 3, K), bw(c[4 + j], f == 50 ? 35 : 42, 0, j, 3, K);
    for (int j = 0; j < 4; j++) bil(p[j], K, c[j ? 6 + j : 3]);
    if (*ou == 0) { /* a fresh state starts settled */
        for (int k = 0; k < n && k < 128; k++) m += x[k] * x[k] / (n < 128 ? n : 128);
        for (int j = 0; j < 6; j++) iu[j] = ou[j] = m;
        *i1 = 1;
    }
    for (int k = 0; k < n; k++) {
        double v = x[k] * x[k], u = casc(c, 3, v, iu, iu + 3, ou, ou + 3);
        v = casc(c + 3, 1, v / u, i1, i1, o1, o1);
        v = casc(c + 4, 3, v, i2, i2 + 3, o2, o2 + 3);
        v = casc(c + 7, 2, v, i3, i3 + 2, o3, o3 + 2);
        /* 0.25 % at 8.8 Hz gives a mean of 1 */
        pinst[k] = 3.189e5 * casc(c + 9, 1, v * v, i4, i4, o4, o4);
    }
    return n;
}

static double st[36];
static int freqType, lampVol;

int GetPinst(dp x, u32 n, dp pinst) { return GetPinst2(x, n, pinst, freqType, lampVol, st, st + 1, st + 2, st + 8, st + 14, st + 18, st + 22, st + 23, st + 24, st + 30); }

int InitFlick(int f, int vol) { freqType = f; lampVol = vol; memset(st, 0, sizeof st); return !GetPinst(0, 0, 0); }

void ExitFlick(void) { freqType = 0; }

static int desc(const void *a, const void *b) { return (*(dp)a < *(dp)b) - (*(dp)a > *(dp)b); }

/* Px: the level exceeded by x % of the values */
int GetPst(dp pinst, u32 n, dp pst) {
    static double x[] = { 0.1, 0.7, 1, 1.5, 2.2, 3, 4, 6, 8, 10, 13, 17, 30, 50, 80 }, w[] = { 0.0314, 0.0175, 0.0175, 0.0175, 0.0219, 0.0219, 0.0219, 0.056, 0.056, 0.056, 0.056, 0.056, 0.08 / 3, 0.08 / 3, 0.08 / 3 };
    if (!n) return -1;
    double *s = malloc(n * sizeof *s), t = 0;
    memcpy(s, pinst, n * sizeof *s);
    qsort(s, n, sizeof *s, desc);
    for (int j = 0; j < 15; j++) t += w[j] * s[(int)(x[j] * n / 100)];
    free(s);
    *pst = sqrt(t);
    return 0;
}

int harmonic_Init(i64 ticks) { return 0; }

/* bin k: A cos(wt + phi) gives re = A cos phi, im = A sin phi */
static double dft(dp x, u32 n, u32 k, dp re, dp im) {
    *re = *im = 0;
    for (int j = 0; j < n; j++) {
        double a = 2 * M_PI * j * k / n, v = x[j] * 2 / n;
        *re += v * cos(a); *im -= v * sin(a);
    }
    return hypot(*re, *im);
}

int CalcFFTOnly(dp x, u32 n, dp fft) {
    double re, im;
    for (int k = 0; k <= n / 2; k++) fft[k] = dft(x, n, k, &re, &im) / (k ? 1 : 2);
    return 0;
}

static double rss(dp fft, int a, int b, u32 n) {
    double s = 0;
    for (int k = a < 0 ? 0 : a; k < b && 2 * k <= n; k++) s += fft[k] * fft[k];
    return sqrt(s);
}

int CalcHarmonic(DATA_ATTR_C *at, dp x, u32 n, dp fft, dp harm, dp inter, dp phase, dp re, dp im, uint16_t order, double freq) {
    if (freq <= 0 || !at->samp_rate) return -1;
    double b = freq * n / at->samp_rate, *y = malloc(n * sizeof *y), s[8] = { 0 };
    int w = at->harmonic_cal_width * n / at->samp_rate, r = IirFilter(x, n, at->samp_rate, at->fliterBandType, at->fliterCutoff1, at->fliterCutoff2, y, s, s + 2, s + 4, s + 6);
    if (!r) CalcFFTOnly(y, n, fft);
    for (int h = 0; !r && h <= order; h++) {
        int c = lround(h * b);
        harm[h] = rss(fft, c - w, c + w + 1, n);
        if (!re) continue;
        inter[h] = rss(fft, c + w + 1, lround((h + 1) * b) - w, n);
        dft(y, n, c, re + h, im + h);
        phase[h] = atan2(im[h], re[h]) * 180 / M_PI;
    }
    free(y);
    return r;
}

int CalcHarmonicOnly(DATA_ATTR_C *at, dp x, u32 n, dp fft, dp harm, uint16_t order, double freq) {
    return CalcHarmonic(at, x, n, fft, harm, 0, 0, 0, 0, order, freq);
}
