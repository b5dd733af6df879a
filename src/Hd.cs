using System.Diagnostics;
using System.Threading;
using Telmevia.Teltevex.Dso.ComModel;

namespace Telmevia.Teltevex.Dso.Hardware
{
    /// <summary>
    /// The hardware layer's current state: the product, the settings message and the debug flags.
    /// </summary>
    public static class Hd
    {
        public static Product_TorroTra_MSO7000X currProduct;

        public static HdMessage CurrHdMessage;

        public static DebugVarints CurrDebugVarints = new DebugVarints();
    }

    public class DebugVarints
    {
        /// <summary>
        /// While this is on, ConfigExtractProcessRoadParameters leaves the Afc and Pfc flags alone.
        /// </summary>
        public bool bEnable_AdcDataDebugMode;

        public bool bEnable_AcqBd_Afc;

        public bool bEnable_AcqBd_Pfc;
    }

    public static class HdIO
    {
        /// <summary>
        /// This waits while bitCount bits shift out at clockMHz, so 24 bits at 1 MHz take 24 µs.
        /// </summary>
        internal static void WaitForSpiTransfer(int clockMHz, int bitCount)
        {
            var ticks = Stopwatch.Frequency * bitCount / (clockMHz * 1_000_000L);
            var start = Stopwatch.GetTimestamp();
            while (Stopwatch.GetTimestamp() - start < ticks)
                Thread.SpinWait(1);
        }
    }

    /// <summary>
    /// The acquisition board's FPGA registers.
    /// </summary>
    public static class AcqBdReg
    {
        public enum W
        {
            Adc_CS,
            Adc_DataCmdL8,
            Adc_DataCmdH16,
            FifoCtrl_OutSpeed,
            ChMode_SamplingMode,
            Interpolate_Ratio,
            Interpolate_inter_fifo_prog_full_thresh,
            Decimation_Decimation_L16,
            Decimation_Decimation_M16,
            Decimation_Decimation_H16,
            Decimation_DecimationMode,
            LSCtrl_StorageMode,
            LSCtrl_SegmentBeginAddr_L,
            LSCtrl_SegmentBeginAddr_H,
            LSCtrl_TrigAddrTableStartAddr_L,
            LSCtrl_TrigAddrTableStartAddr_H,
        }
    }
}
