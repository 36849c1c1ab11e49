/*
 * Samples one second of a 325-peak 50.2 Hz voltage and a current lagging 0.5 rad, lets CalcFreq
 * mark cycle boundaries, then computes power over those cycles.
 */
#:project src/LibPQAnalyzerProxy.csproj
using MelviRix.LibPQAnalyzerProxy;

double[] Wave(double peak, double lag) => Enumerable.Range(0, 6400).Select(k => peak * Math.Sin(Math.Tau * 50.2 * k / 6400 - lag)).ToArray();
double[] u = Wave(325, 0), i = Wave(7, 0.5);
var c = new CycleInfo { point = new long[60] };
PQAnalyzerProxy.CalcFreq(false, false, 0, 6400, u, 6400, c.point, ref c.dFreq, ref c.nCount, ref c.nFirstFlg);
double p = 0, s = 0, a = 0, b = 0, x = 0;
// x absorbs every output left unprinted.
PQAnalyzerProxy.cal_power(u, i, 6400, c.nCount, c.point, 0, ref p, ref s, ref a, ref b, ref x, ref x, ref x, ref x, ref x, ref x, ref x, ref x);
Console.WriteLine($"{c.dFreq} Hz, P {p}, S {s}, Urms {a}, Irms {b}");
