/*
 * Checks PQAnalyzerProxy on synthetic waves: cycle points from CalcFreq feed power and delta
 * calculations, a modulated minute gives flicker, and an IIR filter run whole matches two chunked
 * calls.
 */
namespace MelviRix.LibPQAnalyzerProxy;

using System.Linq;
using Xunit;
using static System.Math;
using static PQAnalyzerProxy;

public class ProxyTests {
    // n samples of f from 0 to 2 pi
    static double[] Wave(int n, System.Func<double, double> f) => Enumerable.Range(0, n).Select(k => f(Tau * k / n)).ToArray();

    [Fact]
    public void PowerOverCyclesFromCalcFreq() {
        // Both waves hold 50.2 cycles in 6400 samples. The voltage has an offset of 10, and the
        // current lags by 1 rad.
        double[] u = Wave(6400, w => 10 + 100 * Sin(50.2 * w)), i = Wave(6400, w => 10 * Sin(50.2 * w - 1));
        var c = new CycleInfo { point = new long[60] };
        // ir starts at -1 and is expected unchanged, since null is passed for the second wave.
        double P = 0, S = 0, ur = 0, ir = -1, um = 0;
        long a = 0, b = 0;
        CalcFreq(false, true, 0, 6400, u, 6400, c.point, ref c.dFreq, ref c.nCount, ref c.nFirstFlg);
        cal_power_only(u, i, 6400, c.nCount, c.point, 3, ref P, ref S);
        cal_delta_ui(false, u, null, 6400, c.nCount, c.point, ref ur, ref ir, ref um, ref um);
        CalcCycleInfo(u, 6400, 10, ref a, ref b);
        // The expected values follow from the waves: P is about 100·10/2·cos 1 ≈ 270.2, and ur is
        // about √(10² + 100²/2) ≈ 71.4, which includes the offset.
        Assert.Equal([50.2, 270.18, 502.53, 71.42, -1, 71.07, 1275], new[] { c.dFreq, P, S, ur, ir, um, b - a }.Select(v => Round(v, 2)));
        Assert.Equal(-1, CalcCycleInfo(u, 6400, 60, ref a, ref b));
    }

    [Fact]
    public void FlickerOfRectangularChanges() {
        // a minute of 230 V 50 Hz, 110 changes of 0.725 %: Pst 1
        var u = Wave(384000, w => 325 * Sin(3000 * w) * (1 + 0.003625 * Sign(Sin(55 * w))));
        var p = new double[384000];
        double pst = 0;
        Assert.Equal((false, true), (InitFlick(55, 230), InitFlick(50, 230)));
        GetPinst(u, 384000, p);
        // GetPst reduces the per-sample Pinst values in p to one Pst.
        GetPst(p, 384000, ref pst);
        Assert.Equal(1, pst, 0.05);
    }

    [Fact]
    public void HarmonicsOfTenCycles() {
        // With 10 fundamental cycles, 30 is the 3rd harmonic and 35 falls between the 3rd and 4th.
        // The phase π/6 is the expected 30.
        var x = Wave(1280, w => 100 * Cos(10 * w + PI / 6) + 20 * Cos(30 * w) + 5 * Cos(35 * w));
        var a = new DATA_ATTR_C { samp_rate = 6400, fliterBandType = -1 };
        double[] h = new double[4], ih = new double[4], ph = new double[4];
        CalcHarmonic(ref a, x, 1280, new double[641], h, ih, ph, new double[4], new double[4], 3, 50);
        Assert.Equal([100, 20, 5, 30], new[] { h[1], h[3], ih[3], ph[1] }.Select(v => Round(v, 9)));
    }

    [Fact]
    public void LowPassInTwoCalls() {
        var x = Wave(8000, w => Sin(100 * w) + Sin(1000 * w));
        double[] y = new double[8000], z = new double[4000];
        var c = new FilterConnectInfo { depth = 1, w = [[0], [0]], x = [[0], [0]] };
        IirFilter(x, 8000, 8000, 0, 100, 0, y, [0], [0], [0], [0]);
        foreach (var b in x.Chunk(4000)) IirFilter(b, 4000, 8000, 0, 100, 0, z, c.w[0], c.w[1], c.x[0], c.x[1]);
        // Each chunk rewrites z, so z ends with the second chunk's output. This equals y's second
        // half only because c carries filter state between calls.
        Assert.Equal(y[4000..], z);
        Assert.InRange(z.Max(), 0.69, 0.72);
        Assert.Equal((0u, 0u), (testIir(), call_ele([], 0)));
    }
}
