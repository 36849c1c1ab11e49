/*
 * Declares bindings to functions in the native LibPQAnalyzer.dll for power, flicker, harmonic,
 * filter, frequency and cycle computations, plus managed types shaped after their parameters. Each
 * extern method is a static P/Invoke stub. Numeric arrays are handed over as pointers to their
 * elements, and ref parameters let the native side write scalar results back. Array lengths cross
 * the boundary only through the explicit size arguments, so callers must size every buffer to what
 * the native code reads or writes.
 */
using System.Runtime.InteropServices;

namespace MelviRix.LibPQAnalyzerProxy {
    public class PQAnalyzerProxy {
        /// <summary>
        /// Results come back through the ten ref doubles. C# requires each to be assigned before
        /// the call, so callers initialize them even though they serve as outputs.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern int cal_power(double[] dU, double[] dI, uint dLen, int nCount, long[] point, int sFunc, ref double activePow, ref double apparentPow, ref double urms, ref double irms, ref double umn, ref double imn, ref double udc, ref double idc, ref double uppk, ref double umpk, ref double ippk, ref double impk);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int cal_power_only(double[] dU, double[] dI, uint dLen, int nCount, long[] point, int sFunc, ref double activePow, ref double apparentPow);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int cal_power_ui(double[] dU, double[] dI, uint dLen, int nCount, long[] point, ref double urms, ref double irms, ref double umn, ref double imn, ref double udc, ref double idc, ref double uppk, ref double umpk, ref double ippk, ref double impk);

        /// <summary>
        /// With default marshaling the leading bool crosses as a 4-byte Win32 BOOL, so the native
        /// parameter must have that width.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern int cal_delta_ui(bool ifCalI, double[] dU, double[] dI, uint dLen, int nCount, long[] point, ref double urms, ref double irms, ref double umn, ref double imn);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern bool InitFlick(int freqType, int vol);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int GetPinst(double[] pData, uint nDataLen, double[] pPinst);

        /// <summary>
        /// The ten in/out arrays have no length arguments, so their sizes come from the caller.
        /// SFilterParam provides matching fields in the same order.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern int GetPinst2(double[] pData, uint nDataLen, double[] pPinst, int freq, int vol, double[] in1, double[] out1, double[] in2, double[] out2, double[] in3, double[] out3, double[] in4, double[] out4, double[] inUn, double[] outUn);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int GetPst(double[] pPinst, uint nPinstLen, ref double pPst);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern void ExitFlick();

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int harmonic_Init(long ticks);

        /// <summary>
        /// pDataAttr is passed as a pointer to a sequentially laid out DATA_ATTR_C. nRequestOrder
        /// is a ushort, so requested orders stop at 65535.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern int CalcHarmonic(ref DATA_ATTR_C pDataAttr, double[] pData, uint nDataSize, double[] fftData, double[] pHarmonic, double[] pInterHarmonic, double[] pHarmPhase, double[] pHarmR, double[] pHarmI, ushort nRequestOrder, double freq);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int CalcFFTOnly(double[] pData, uint nDataSize, double[] fftData);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int CalcHarmonicOnly(ref DATA_ATTR_C pDataAttr, double[] pData, uint nDataSize, double[] fftData, double[] pHarmonic, ushort nRequestOrder, double freq);

        /// <summary>
        /// Unlike most bindings here, nDataSize is an int rather than a uint. The w1, w2, x1 and x2
        /// buffers carry no lengths.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern int IirFilter(double[] pData, int nDataSize, int nSampleRate, ushort band, uint cutOff1, uint cutOff2, double[] pOutData, double[] w1, double[] w2, double[] x1, double[] x2);

        /// <summary>
        /// The ref outputs pFdFreq, iStartPointsCnt and iFirstSlopeFlg have the same types as
        /// CycleInfo's dFreq, nCount and nFirstFlg.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern int CalcFreq(bool isFirstPointZero, bool isDcOff, double range, uint samp_rate, double[] pData, uint nDataSize, long[] lPoints, ref double pFdFreq, ref int iStartPointsCnt, ref ushort iFirstSlopeFlg);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern int CalcCycleInfo(double[] pData, int nDataSize, uint nCount, ref long startPoint, ref long endPoint);

        /// <summary>
        /// The byte buffer's length travels separately in nDataSize, which must not exceed
        /// productInfo.Length.
        /// </summary>
        [DllImport("LibPQAnalyzer.dll")]
        public static extern uint call_ele(byte[] productInfo, int nDataSize);

        [DllImport("LibPQAnalyzer.dll")]
        public static extern uint testIir();
    }

    /// <summary>
    /// Groups the filter buffers and the freq and vol values that GetPinst2 takes, so one instance
    /// can be passed field by field.
    /// </summary>
    public class SFilterParam {
        public double[] m_inFilter1;
        public double[] m_outFilter1;
        public double[] m_inFilter2;
        public double[] m_outFilter2;
        public double[] m_inFilter3;
        public double[] m_outFilter3;
        public double[] m_inFilter4;
        public double[] m_outFilter4;
        public double[] m_inFilterUn;
        public double[] m_outFilterUn;
        public int freq;
        public int vol;
        /// <summary> 初始化 </summary>
        public SFilterParam() {
            // These defaults stand until a caller overwrites freq or vol. The array lengths are 1,
            // 6, 4, 1 and 6 for the pairs 1, 2, 3, 4 and Un.
            freq = 50;
            vol = 230;
            m_inFilter1 = new double[1];
            m_outFilter1 = new double[1];
            m_inFilter2 = new double[6];
            m_outFilter2 = new double[6];
            m_inFilter3 = new double[4];
            m_outFilter3 = new double[4];
            m_inFilter4 = new double[1];
            m_outFilter4 = new double[1];
            m_inFilterUn = new double[6];
            m_outFilterUn = new double[6];
        }
    }

    public struct FilterConnectInfo {
        public short totalDelay;
        public short depth;

        public double[][] w;
        public double[][] x;
    };

    /// <summary>
    /// The field order and types must match the native struct exactly, because the struct uses C#'s
    /// default sequential layout and is passed by ref to CalcHarmonic and CalcHarmonicOnly.
    /// </summary>
    public struct DATA_ATTR_C {
        public uint samp_rate;
        public uint fd_frq_max;
        public double fd_dev_lmt;
        public double harmonic_cal_width;
        public int fliterBandType;
        public int fliterCutoff1;
        public int fliterCutoff2;
    };

    public struct CycleInfo {
        public int nTrace;
        public int nCount;
        public double dFreq;
        public uint uData;
        public ushort nFirstFlg;
        public long[] point;
    }

    /// <summary>
    /// The values run from -1 to 2. The value -1 (关闭) fits the int fliterBandType field of
    /// DATA_ATTR_C.
    /// </summary>
    public enum BandType {
        关闭 = -1,
        低通 = 0,
        高通 = 1,
        带通 = 2
    }
}
