/*
 * Configures a board's analog acquisition path and unpacks its captured samples. The set of active
 * channels picks one of three ADC interleave modes, and that mode drives several things: the
 * per-timebase extract/interpolation table, the road count behind MaxPerDataByps, and the
 * calibration row written to the ADC over a 24-bit serial frame. CreateAcquireAttribute calls
 * ChangedAnaLog before its table lookups, so _ADCMod and MaxPerDataByps match the current channels
 * when AcquingParameters is filled; ConfigExtractProcessRoadParameters later reads those
 * parameters and writes them to every FPGA. DMA data holds one 8-bit sample per channel per dot,
 * channel-interleaved, and both split routines widen each sample into a ushort. Calibration words
 * come from a nine-row hex text file under CaliData, read at construction and, while
 * CaliData/debug.txt exists, again on every split.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmevia.Teltevex.Dso.ComModel;
using Telmevia.Teltevex.Dso.Hardware.Calibration.Data.Base;
using Telmevia.Teltevex.Dso.MathExt;
using static Telmevia.Teltevex.Dso.Hardware.AcqBdReg.W;
using static Telmevia.Teltevex.Dso.ComModel.Constants;

namespace Telmevia.Teltevex.Dso.Hardware.Driver
{
    /// <summary>
    /// _ADCMod is the shared state here: the mode chosen by ControlADC decides which extract table,
    /// road count and calibration row every other member uses.
    /// </summary>
    public class Acquirer_AnalogChannel_TorroTra_MSO7000X : AbstractAcquirer_AnalogChannel
    {
        /// <summary>
        /// Calibration rows parsed from ADCData.txt, each up to six 16-bit words; row order follows
        /// the titles in SaveADCData (single channels at 0–3, pairs at 4–7, all four at 8). It
        /// stays empty if the file is missing or unparsable, and SetADCCalData then sends nothing.
        /// </summary>
        private List<ushort[]> adcControlBytes = new List<ushort[]>();
        private string adcDataFileName = "ADCData.txt";
        /// <summary>
        /// Current interleave mode, assigned only in ChangedAnaLog; starting non-interleaved gives
        /// the table and road-count getters a valid value before the first setup.
        /// </summary>
        private ADCMod _ADCMod = ADCMod.NoneInterleaved;

        /// <summary>
        /// Key 0 holds the only layout: four single-entry lists, each naming a board (B3 or B5), an
        /// ADC index on that board and a one-based input port.
        /// </summary>
        private Dictionary<int, List<List<ChannelBdAdcInputDefine>>> ourChannelBdAdcInputDefines = new Dictionary<int, List<List<ChannelBdAdcInputDefine>>>()
        {
            [0] = new List<List<ChannelBdAdcInputDefine>>() {
                new List<ChannelBdAdcInputDefine>(){new ChannelBdAdcInputDefine(){BdNo=AcqBdNo.B3,AdcIndex=0,InputPort_AIs1=1}},
                new List<ChannelBdAdcInputDefine>(){new ChannelBdAdcInputDefine(){BdNo=AcqBdNo.B3,AdcIndex=1,InputPort_AIs1=2}},
                new List<ChannelBdAdcInputDefine>(){new ChannelBdAdcInputDefine(){BdNo=AcqBdNo.B5,AdcIndex=0,InputPort_AIs1=1}},
                new List<ChannelBdAdcInputDefine>(){new ChannelBdAdcInputDefine(){BdNo=AcqBdNo.B5,AdcIndex=1,InputPort_AIs1=2}}
            }
        };
        
        /// <summary>
        /// ChangedAnaLog overwrites this with nominally 400, 200 or 100 for 10, 20 or 40 roads; the
        /// starting 100 equals the 40-road value.
        /// </summary>
        protected override ulong MaxPerDataByps { get; set; } = 100;

        /// <summary>
        /// longStorage must be non-null. This registers the long-storage DMA parser and
        /// extract-number lookup as callbacks, so they run with whatever _ADCMod is current when
        /// long storage calls them.
        /// </summary>
        internal Acquirer_AnalogChannel_TorroTra_MSO7000X(int analogWaveDMAByteCount, AbstractAnalogChannel_LongStorage longStorage)
        {
            // The DMA buffer size is fixed here, and CreateAcquireAttribute later reports this
            // length as AnaWaveDMALength.
            AcqedDataPool.AnalogChData.DMAData = new byte[analogWaveDMAByteCount];
            LongStorage = longStorage;
            LongStorage.AcqAttribute.HookParseChannelDataFromDMA(AnalogChannelDataSplit_LS);
            LongStorage.AcqAttribute.HookGetLongStorageHardwareExtractNum(GetExtractNumLS);

            // These three values go to the long-storage attribute object, separate from this
            // class's own MaxPerDataByps.
            longStorage.AcqAttribute.MaxPerDataByps = 400;
            LongStorage.AcqAttribute.DDR_PerAddrStoreDots = 16;
            LongStorage.AcqAttribute.PerChannelDotsBytes = 4;

            // Loads the calibration rows now so the first SetADCCalData call has data; with no
            // file the list stays empty.
            ReadADCData();
        }

        /// <summary>
        /// Long-storage callback: returns the extract number for the timebase from the current
        /// mode's table. An index only the LA table lists, such as Ts_2_5ns, makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        private uint GetExtractNumLS(AnaChnlTimebaseIndex timebaseIndex)
        {
            return NormalStorageExtractNumInterpolationNumTable[timebaseIndex].ExtractNum;
        }

        #region ADCData

        private void ReadADCData()
        {
            // The path is relative to the application base directory, and the CaliData folder is
            // created even when no file is then read.
            var currFi = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaliData/" + adcDataFileName));
            if (!currFi.Directory.Exists)
                currFi.Directory.Create();
            if (currFi.Exists)
            {
                //读取
                try
                {
                    // Each line is a title followed by comma-separated hex words, and Skip(1)
                    // drops the title: "C12,1A,FF" gives {0x1A, 0xFF}, and a blank line gives an
                    // empty row. A parse error throws before the assignment, so the previous list
                    // is kept.
                    adcControlBytes = File.ReadAllLines(currFi.FullName).Select(x => x.Split(",").Skip(1).Select(y => Convert.ToUInt16(y, 16)).ToArray()).ToList();
                    if (adcControlBytes.Count < 9)
                    {
                        // Pads the list to the nine rows SetADCCalData can index; every padding
                        // entry is the same zero-filled six-word array instance.
                        adcControlBytes.AddRange(Enumerable.Repeat(new ushort[6], 9 - adcControlBytes.Count));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Rewrites the file in the format ReadADCData parses: a title, then each word as uppercase
        /// hex with no prefix. At least nine rows are needed or the indexer throws, and because the
        /// old file is deleted first, a failure mid-loop leaves only the rows already written.
        /// </summary>
        private void SaveADCData()
        {
            var currFi = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaliData/" + adcDataFileName));
            if (!currFi.Directory.Exists)
                currFi.Directory.Create();
            // Title order fixes what each row means: indexes 0–3 are single channels, 4–7 match
            // the third item of allowinterweaveCh, and 8 is the non-interleaved row.
            var title = new[] { "C1", "C2", "C3", "C4", "C12", "C14", "C23", "C34", "C1234" };
            currFi.Delete();
            var sw = currFi.CreateText();
            try
            {
                for (var i = 0; i < title.Length; i++)
                {
                    sw.WriteLine($"{title[i]},{string.Join(',', adcControlBytes[i].Select(x => x.ToString("X")))}");
                }
            }
            finally
            {
                sw.Close();
            }
        }

        #endregion ADCData

        /// <summary>
        /// Runs the base setup before the ADC mode is programmed from the current channel set.
        /// </summary>
        internal override void Init()
        {
            base.Init();
            InitDAC();
        }

        /// <summary>
        /// Builds a 24-bit frame with bit 23 set, the address in bits 22–16 and the command in bits
        /// 15–0. For example, address 0x04 with command 0x1234 gives 0x841234, sent as low byte
        /// 0x34 and upper word 0x8412. The address is not masked, so callers must keep it within 7
        /// bits. The frame goes to every FPGA at once.
        /// </summary>
        internal static void SendTo8Q2500(int adcIndex, uint Address_7bit, uint Command_16bit)
        {
            // The data registers are loaded while chip select is 0, and the wait follows setting
            // it to 1, so the order of these writes must be kept.
            Hd.currProduct.AcqBd.WriteToAllFpga(Adc_CS, 0);
            var SendData = 0x800000 | (Address_7bit << 16) | Command_16bit;
            Hd.currProduct.AcqBd.WriteToAllFpga(Adc_DataCmdL8, SendData & 0xFF);
            Hd.currProduct.AcqBd.WriteToAllFpga(Adc_DataCmdH16, (SendData >> 8) & 0xFFFF);
            Hd.currProduct.AcqBd.WriteToAllFpga(Adc_CS, 1);
            HdIO.WaitForSpiTransfer(1, 24);
            Hd.currProduct.AcqBd.WriteToAllFpga(Adc_CS, 0);
        }

        /// <summary>
        /// Programs the ADC mode from the active channels in the current message; a missing message
        /// or a wrong channel count gives an empty list and so non-interleaved mode. The chosen
        /// mode is discarded, so _ADCMod and the calibration rows are not updated here.
        /// </summary>
        internal void InitDAC()
        {
            var activedChannel = new List<ChannelId>();
            if (Hd.CurrHdMessage != null && Hd.CurrHdMessage.Analog != null && Hd.CurrHdMessage.Analog.Length == ChannelIdExt.AnaChnlNum)
            {
                // Channel ids are built as index plus MinAChId in ascending order, which is the
                // order the pairs in allowinterweaveCh are written in.
                activedChannel = Enumerable.Range(0, ChannelIdExt.AnaChnlNum).Where(x => Hd.CurrHdMessage.Analog[x].Active).Select(x => (ChannelId)(x + ChannelIdExt.MinAChId)).ToList();
            }

            ControlADC(activedChannel, out ADCMod _);
        }

        /// <summary>
        /// Selects the table by interleave mode, falling back to the non-interleaved table for any
        /// other value. On the slower timebases the tables scale with the road count: at Ts_1ms the
        /// extract numbers are 50, 100 and 200 for 10, 20 and 40 roads.
        /// </summary>
        private Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation> NormalStorageExtractNumInterpolationNumTable
        {
            get
            {
                switch (_ADCMod)
                {
                    case ADCMod.NoneInterleaved:
                        return NormalStorageExtractNumInterpolationNumTable2_5;
                    case ADCMod.TwoChannelsInterleaved:
                        return NormalStorageExtractNumInterpolationNumTable5_0;
                    case ADCMod.FourChannelsInterleaved:
                        return NormalStorageExtractNumInterpolationNumTable10_0;
                }
                return NormalStorageExtractNumInterpolationNumTable2_5;
            }
        }

        /// <summary>
        /// Arguments are extract number, first and second interpolation factors, hardware FIFO
        /// length and software FIFO length. Fast timebases keep extract 1 and raise interpolation
        /// (Ts_5ns: 20 × 10 = 200). From Ts_50us on, interpolation is 1, the extract grows with the
        /// timebase, and the software FIFO length stays 25000.
        /// </summary>
        private static Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation> NormalStorageExtractNumInterpolationNumTable2_5 = new Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation>()
        {
            [AnaChnlTimebaseIndex.Ts_5ns] = new TorroTraExtractNumInterpolation(1, 20, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_12_5ns] = new TorroTraExtractNumInterpolation(1, 10, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_25ns] = new TorroTraExtractNumInterpolation(1, 4, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_50ns] = new TorroTraExtractNumInterpolation(1, 2, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_125ns] = new TorroTraExtractNumInterpolation(1, 4, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_250ns] = new TorroTraExtractNumInterpolation(1, 2, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_500ns] = new TorroTraExtractNumInterpolation(1, 1, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_1us] = new TorroTraExtractNumInterpolation(1, 1, 1, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_2us] = new TorroTraExtractNumInterpolation(1, 1, 1, 2000, 2000),
            [AnaChnlTimebaseIndex.Ts_5us] = new TorroTraExtractNumInterpolation(1, 1, 1, 5000, 5000),
            [AnaChnlTimebaseIndex.Ts_10us] = new TorroTraExtractNumInterpolation(1, 1, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_25us] = new TorroTraExtractNumInterpolation(1, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50us] = new TorroTraExtractNumInterpolation(2, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125us] = new TorroTraExtractNumInterpolation(5, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250us] = new TorroTraExtractNumInterpolation(10, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500us] = new TorroTraExtractNumInterpolation(20, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1ms] = new TorroTraExtractNumInterpolation(50, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2_5ms] = new TorroTraExtractNumInterpolation(100, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_5ms] = new TorroTraExtractNumInterpolation(200, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_12_5ms] = new TorroTraExtractNumInterpolation(500, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_25ms] = new TorroTraExtractNumInterpolation(1000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50ms] = new TorroTraExtractNumInterpolation(2000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125ms] = new TorroTraExtractNumInterpolation(5000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250ms] = new TorroTraExtractNumInterpolation(10000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500ms] = new TorroTraExtractNumInterpolation(20000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1250ms] = new TorroTraExtractNumInterpolation(50000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2500ms] = new TorroTraExtractNumInterpolation(100000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_5s] = new TorroTraExtractNumInterpolation(200000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_12_5s] = new TorroTraExtractNumInterpolation(500000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_25s] = new TorroTraExtractNumInterpolation(1000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50s] = new TorroTraExtractNumInterpolation(2000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125s] = new TorroTraExtractNumInterpolation(5000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250s] = new TorroTraExtractNumInterpolation(10000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500s] = new TorroTraExtractNumInterpolation(20000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1250s] = new TorroTraExtractNumInterpolation(50000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2500s] = new TorroTraExtractNumInterpolation(100000000, 1, 1, 25000, 25000)
        };

        /// <summary>
        /// Two-interleaved variant: from Ts_5ns to Ts_500ns each entry has half the non-interleaved
        /// interpolation (Ts_5ns: 10 × 10 = 100), and extraction starts one step earlier, at
        /// Ts_25us with 2.
        /// </summary>
        private static Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation> NormalStorageExtractNumInterpolationNumTable5_0 = new Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation>()
        {
            [AnaChnlTimebaseIndex.Ts_5ns] = new TorroTraExtractNumInterpolation(1, 10, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_12_5ns] = new TorroTraExtractNumInterpolation(1, 5, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_25ns] = new TorroTraExtractNumInterpolation(1, 2, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_50ns] = new TorroTraExtractNumInterpolation(1, 1, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_125ns] = new TorroTraExtractNumInterpolation(1, 2, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_250ns] = new TorroTraExtractNumInterpolation(1, 1, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_500ns] = new TorroTraExtractNumInterpolation(1, 1, 1, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_1us] = new TorroTraExtractNumInterpolation(1, 1, 1, 2000, 2000),
            [AnaChnlTimebaseIndex.Ts_2us] = new TorroTraExtractNumInterpolation(1, 1, 1, 4000, 4000),
            [AnaChnlTimebaseIndex.Ts_5us] = new TorroTraExtractNumInterpolation(1, 1, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_10us] = new TorroTraExtractNumInterpolation(1, 1, 1, 20000, 20000),
            [AnaChnlTimebaseIndex.Ts_25us] = new TorroTraExtractNumInterpolation(2, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50us] = new TorroTraExtractNumInterpolation(4, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125us] = new TorroTraExtractNumInterpolation(10, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250us] = new TorroTraExtractNumInterpolation(20, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500us] = new TorroTraExtractNumInterpolation(40, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1ms] = new TorroTraExtractNumInterpolation(100, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2_5ms] = new TorroTraExtractNumInterpolation(200, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_5ms] = new TorroTraExtractNumInterpolation(400, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_12_5ms] = new TorroTraExtractNumInterpolation(1000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_25ms] = new TorroTraExtractNumInterpolation(2000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50ms] = new TorroTraExtractNumInterpolation(4000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125ms] = new TorroTraExtractNumInterpolation(10000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250ms] = new TorroTraExtractNumInterpolation(20000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500ms] = new TorroTraExtractNumInterpolation(40000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1250ms] = new TorroTraExtractNumInterpolation(100000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2500ms] = new TorroTraExtractNumInterpolation(200000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_5s] = new TorroTraExtractNumInterpolation(400000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_12_5s] = new TorroTraExtractNumInterpolation(1000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_25s] = new TorroTraExtractNumInterpolation(2000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50s] = new TorroTraExtractNumInterpolation(4000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125s] = new TorroTraExtractNumInterpolation(10000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250s] = new TorroTraExtractNumInterpolation(20000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500s] = new TorroTraExtractNumInterpolation(40000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1250s] = new TorroTraExtractNumInterpolation(100000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2500s] = new TorroTraExtractNumInterpolation(200000000, 1, 1, 25000, 25000)
        };

        /// <summary>
        /// Four-interleaved variant: Ts_5ns interpolates 5 × 10 = 50, interpolation reaches 1 at
        /// Ts_250ns, and extraction starts at Ts_10us with 2.
        /// </summary>
        private static Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation> NormalStorageExtractNumInterpolationNumTable10_0 = new Dictionary<AnaChnlTimebaseIndex, TorroTraExtractNumInterpolation>()
        {
            [AnaChnlTimebaseIndex.Ts_5ns] = new TorroTraExtractNumInterpolation(1, 5, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_12_5ns] = new TorroTraExtractNumInterpolation(1, 5, 5, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_25ns] = new TorroTraExtractNumInterpolation(1, 1, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_50ns] = new TorroTraExtractNumInterpolation(1, 1, 5, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_125ns] = new TorroTraExtractNumInterpolation(1, 1, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_250ns] = new TorroTraExtractNumInterpolation(1, 1, 1, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_500ns] = new TorroTraExtractNumInterpolation(1, 1, 1, 2000, 2000),
            [AnaChnlTimebaseIndex.Ts_1us] = new TorroTraExtractNumInterpolation(1, 1, 1, 4000, 4000),
            [AnaChnlTimebaseIndex.Ts_2us] = new TorroTraExtractNumInterpolation(1, 1, 1, 8000, 8000),
            [AnaChnlTimebaseIndex.Ts_5us] = new TorroTraExtractNumInterpolation(1, 1, 1, 20000, 20000),
            [AnaChnlTimebaseIndex.Ts_10us] = new TorroTraExtractNumInterpolation(2, 1, 1, 20000, 20000),
            [AnaChnlTimebaseIndex.Ts_25us] = new TorroTraExtractNumInterpolation(4, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50us] = new TorroTraExtractNumInterpolation(8, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125us] = new TorroTraExtractNumInterpolation(20, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250us] = new TorroTraExtractNumInterpolation(40, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500us] = new TorroTraExtractNumInterpolation(80, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1ms] = new TorroTraExtractNumInterpolation(200, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2_5ms] = new TorroTraExtractNumInterpolation(400, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_5ms] = new TorroTraExtractNumInterpolation(800, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_12_5ms] = new TorroTraExtractNumInterpolation(2000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_25ms] = new TorroTraExtractNumInterpolation(4000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50ms] = new TorroTraExtractNumInterpolation(8000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125ms] = new TorroTraExtractNumInterpolation(20000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250ms] = new TorroTraExtractNumInterpolation(40000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500ms] = new TorroTraExtractNumInterpolation(80000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1250ms] = new TorroTraExtractNumInterpolation(200000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2500ms] = new TorroTraExtractNumInterpolation(400000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_5s] = new TorroTraExtractNumInterpolation(800000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_12_5s] = new TorroTraExtractNumInterpolation(2000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_25s] = new TorroTraExtractNumInterpolation(4000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_50s] = new TorroTraExtractNumInterpolation(8000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_125s] = new TorroTraExtractNumInterpolation(20000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_250s] = new TorroTraExtractNumInterpolation(40000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_500s] = new TorroTraExtractNumInterpolation(80000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_1250s] = new TorroTraExtractNumInterpolation(200000000, 1, 1, 25000, 25000),
            [AnaChnlTimebaseIndex.Ts_2500s] = new TorroTraExtractNumInterpolation(400000000, 1, 1, 25000, 25000)
        };

        /// <summary>
        /// Returned unchanged through LA_ExtractInterpolationNumTable whatever the interleave mode;
        /// it starts at faster timebases (Ts_500ps) than the analog tables and ends at Ts_125s.
        /// </summary>
        private static Dictionary<AnaChnlTimebaseIndex, ExtractNumInterpolationNumPair> ourLA_ExtractInterpolationNumTable = new Dictionary<AnaChnlTimebaseIndex, ExtractNumInterpolationNumPair>()
        {
            [AnaChnlTimebaseIndex.Ts_500ps] = new ExtractNumInterpolationNumPair(1, 400, 800, 800),
            [AnaChnlTimebaseIndex.Ts_1_25ns] = new ExtractNumInterpolationNumPair(1, 200, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_2_5ns] = new ExtractNumInterpolationNumPair(1, 100, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_5ns] = new ExtractNumInterpolationNumPair(1, 40, 800, 800),
            [AnaChnlTimebaseIndex.Ts_12_5ns] = new ExtractNumInterpolationNumPair(1, 20, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_25ns] = new ExtractNumInterpolationNumPair(1, 10, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_50ns] = new ExtractNumInterpolationNumPair(1, 5, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_125ns] = new ExtractNumInterpolationNumPair(1, 2, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_250ns] = new ExtractNumInterpolationNumPair(1, 1, 1000, 1000),
            [AnaChnlTimebaseIndex.Ts_500ns] = new ExtractNumInterpolationNumPair(1, 1, 2000, 2000),
            [AnaChnlTimebaseIndex.Ts_1us] = new ExtractNumInterpolationNumPair(1, 1, 5000, 5000),
            [AnaChnlTimebaseIndex.Ts_2us] = new ExtractNumInterpolationNumPair(1, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_5us] = new ExtractNumInterpolationNumPair(2, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_10us] = new ExtractNumInterpolationNumPair(5, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_25us] = new ExtractNumInterpolationNumPair(10, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_50us] = new ExtractNumInterpolationNumPair(20, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_125us] = new ExtractNumInterpolationNumPair(50, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_250us] = new ExtractNumInterpolationNumPair(100, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_500us] = new ExtractNumInterpolationNumPair(200, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_1ms] = new ExtractNumInterpolationNumPair(500, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_2_5ms] = new ExtractNumInterpolationNumPair(1000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_5ms] = new ExtractNumInterpolationNumPair(2000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_12_5ms] = new ExtractNumInterpolationNumPair(5000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_25ms] = new ExtractNumInterpolationNumPair(10000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_50ms] = new ExtractNumInterpolationNumPair(20000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_125ms] = new ExtractNumInterpolationNumPair(50000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_250ms] = new ExtractNumInterpolationNumPair(100000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_500ms] = new ExtractNumInterpolationNumPair(200000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_1250ms] = new ExtractNumInterpolationNumPair(500000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_2500ms] = new ExtractNumInterpolationNumPair(1000000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_5s] = new ExtractNumInterpolationNumPair(2000000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_12_5s] = new ExtractNumInterpolationNumPair(5000000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_25s] = new ExtractNumInterpolationNumPair(10000000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_50s] = new ExtractNumInterpolationNumPair(20000000, 1, 10000, 10000),
            [AnaChnlTimebaseIndex.Ts_125s] = new ExtractNumInterpolationNumPair(50000000, 1, 10000, 10000)
        };

        internal static List<uint> HardwareIncludeExtractNumList = new List<uint> { 1, 2, 4, 8, 10, 20, 40, 80 };

        /// <summary>
        /// Writes the current message's decimation and interpolation settings to every FPGA. It
        /// reads AcquingParameters, so CreateAcquireAttribute must have run for the same settings
        /// first. Hd.CurrHdMessage.Timebase is dereferenced without a null check, and a timebase
        /// index missing from the current table throws.
        /// </summary>
        internal override void ConfigExtractProcessRoadParameters()
        {
            // Peak maps to 1 and Average to 3; every other mode, including a missing timebase,
            // maps to 0.
            var channelModeCtrlCode = (Hd.CurrHdMessage?.Timebase?.AcqMode ?? default) switch { AnaChnlAcqMode.Peak => 1u, AnaChnlAcqMode.Average => 3u, _ => 0u };
            // Only the two fastest timebases use a smaller FIFO threshold: 3200 at Ts_5ns, 8000 at
            // Ts_12_5ns, and 16000 otherwise.
            uint HardwareFifoDepth = ((AnaChnlTimebaseIndex)Hd.CurrHdMessage.Timebase.TmbScaleIndex) switch { AnaChnlTimebaseIndex.Ts_5ns => 3200u, AnaChnlTimebaseIndex.Ts_12_5ns => 8000u, _ => 16000u };

            ulong hardwareExtractNum = Hd.currProduct?.Acquirer_AnalogChannel?.AcquingParameters.HardwareExtractNum ?? 1;
            // Writes 1 when an interpolation factor above 1 is configured and 0 when
            // InterpolationNum is 1.
            Hd.currProduct?.AcqBd?.WriteToAllFpga((AcqBdReg.W)33000, (uint)((Hd.currProduct?.Acquirer_AnalogChannel?.AcquingParameters.InterpolationNum ?? 1) > 1u ? 1 : 0));
            // The control word packs the factors as first << 8 | second, or is 1 without
            // interpolation; non-interleaved Ts_5ns gives 20 << 8 | 10 = 0x140A.
            Hd.currProduct?.AcqBd?.WriteToAllFpga(Interpolate_Ratio, NormalStorageExtractNumInterpolationNumTable[(AnaChnlTimebaseIndex)Hd.CurrHdMessage.Timebase.TmbScaleIndex].InterpolationNumControlByte);
            Hd.currProduct?.AcqBd?.WriteToAllFpga(Interpolate_inter_fifo_prog_full_thresh, HardwareFifoDepth);
            // The extract number is split across three 16-bit registers: 100000000 (0x05F5E100)
            // becomes L16 0xE100, M16 0x05F5 and H16 0.
            Hd.currProduct?.AcqBd?.WriteToAllFpga(Decimation_Decimation_L16, (uint)(hardwareExtractNum & 0xFFFF));
            Hd.currProduct?.AcqBd?.WriteToAllFpga(Decimation_Decimation_M16, (uint)((hardwareExtractNum >> 16) & 0xFFFF));
            Hd.currProduct?.AcqBd?.WriteToAllFpga(Decimation_Decimation_H16, (uint)(hardwareExtractNum >> 32) & 0xFFFF);

            Hd.currProduct?.AcqBd?.WriteToAllFpga(Decimation_DecimationMode, channelModeCtrlCode);

            // Outside ADC debug mode, the two acquisition-board features below are enabled for
            // timebase indexes up to Ts_2us and disabled for slower ones; in debug mode they keep
            // whatever values were set.
            if (Hd.CurrDebugVarints.bEnable_AdcDataDebugMode == false)
            {
                Hd.CurrDebugVarints.bEnable_AcqBd_Afc = Hd.CurrHdMessage.Timebase.TmbScaleIndex <= (int)AnaChnlTimebaseIndex.Ts_2us;
                Hd.CurrDebugVarints.bEnable_AcqBd_Pfc = Hd.CurrHdMessage.Timebase.TmbScaleIndex <= (int)AnaChnlTimebaseIndex.Ts_2us;
            }

            var storageMode = Hd.CurrHdMessage?.Timebase?.AcqLength ?? AnaChnlStorageMode.Short;
            // The storage mode register is 1 for long storage and 0 otherwise, and the address
            // registers below are written only in long mode.
            Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_StorageMode, (uint)(storageMode == AnaChnlStorageMode.Long ? 1 : 0));
            if (storageMode == AnaChnlStorageMode.Long) //len irrelevant
            {
                // Each long-storage address is a 32-bit value sent as a low and a high 16-bit
                // half.
                var addrTemp = Hd.currProduct?.Acquirer_AnalogChannel?.AcquingParameters.LS_Addr_FirstSegment ?? 0;
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_SegmentBeginAddr_L, addrTemp & 0xFFFF);
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_SegmentBeginAddr_H, (addrTemp >> 16) & 0xFFFF);

                addrTemp = Hd.currProduct?.Acquirer_AnalogChannel?.AcquingParameters.LS_Addr_PreTrig ?? 0;
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_TrigAddrTableStartAddr_L, addrTemp & 0xFFFFu);
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_TrigAddrTableStartAddr_H, (addrTemp >> 16) & 0xFFFFu);

                addrTemp = Hd.currProduct?.Acquirer_AnalogChannel?.AcquingParameters.LS_SegmentAddrCount ?? 0;
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_SegmentBeginAddr_L, addrTemp & 0xFFFF);
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_SegmentBeginAddr_H, (addrTemp >> 16) & 0xFFFF);

                addrTemp = Hd.currProduct?.Acquirer_AnalogChannel?.AcquingParameters.LS_Addr_TrigTable ?? 0;
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_TrigAddrTableStartAddr_L, addrTemp & 0xFFFFu);
                Hd.currProduct?.AcqBd?.WriteToAllFpga(LSCtrl_TrigAddrTableStartAddr_H, (addrTemp >> 16) & 0xFFFFu);
            }
        }

        /// <summary>
        /// Long-storage callback: resets ChannelData to chnlNum empty lists, then unpacks dotCount
        /// dots. The stride is always AnaChnlNum bytes per dot, whatever chnlNum is, so chnlNum
        /// must be at least AnaChnlNum and dmaBuff must hold dotCount × AnaChnlNum bytes.
        /// </summary>
        private void AnalogChannelDataSplit_LS(byte[] dmaBuff, int dotCount, List<List<ushort>> ChannelData, int chnlNum)
        {
            ChannelData.Clear();
            while (ChannelData.Count < chnlNum)
            {
                ChannelData.Add(new List<ushort>());
            }
            var activedChannelCount = ChannelIdExt.AnaChnlNum;
            for (int i = 0; i < dotCount; i++)
            {
                for (var channelIndex = 0; channelIndex < activedChannelCount; channelIndex++)
                {
                    // The byte for dot i and channel c sits at i × AnaChnlNum + c; with four
                    // channels, dot 2 channel 1 is byte 9. Shifting left by 4 puts the 8-bit
                    // sample in bits 11–4, so 0xFF becomes 0xFF0.
                    ChannelData[channelIndex].Add((ushort)(dmaBuff[i * activedChannelCount + channelIndex] << 4));

                }
            }
        }

        #region ADC8Q2500

        /// <summary>
        /// Maps each analog channel to the input selector written into ADCControl1; a channel
        /// outside CId1–CId4 makes the lookups in ControlADC throw.
        /// </summary>
        private static Dictionary<ChannelId, ADCChannel> ADCChannelMap = new Dictionary<ChannelId, ADCChannel>()
        {
            [ChannelId.CId1] = ADCChannel.ChannelA,
            [ChannelId.CId2] = ADCChannel.ChannelB,
            [ChannelId.CId3] = ADCChannel.ChannelC,
            [ChannelId.CId4] = ADCChannel.ChannelD
        };
        /// <summary>
        /// The only pairs that can share ADC cores, matched in exactly this order; the third item
        /// is the pair's calibration row. CId1 with CId3 and CId2 with CId4 are absent, so those
        /// pairs run non-interleaved.
        /// </summary>
        private static List<(ChannelId, ChannelId, int)> allowinterweaveCh = new List<(ChannelId, ChannelId, int)>()
        {
            (ChannelId.CId1,ChannelId.CId2,4),
            (ChannelId.CId1,ChannelId.CId4,5),
            (ChannelId.CId2,ChannelId.CId3,6),
            (ChannelId.CId3,ChannelId.CId4,7)
        };

        internal override bool IsNeedPostProcessByMatlab => false;

        /// <summary>
        /// Returns the single layout stored under key 0.
        /// </summary>
        internal override List<List<ChannelBdAdcInputDefine>> FirstInitChannelBdAdcInputDefines => ourChannelBdAdcInputDefines[0];

        internal override Dictionary<int, List<List<ChannelBdAdcInputDefine>>> ChannelBdAdcInputDefines => ourChannelBdAdcInputDefines;

        internal override Dictionary<AnaChnlTimebaseIndex, ExtractNumInterpolationNumPair> LA_ExtractInterpolationNumTable => ourLA_ExtractInterpolationNumTable;

        /// <summary>
        /// Refreshes the ADC mode and calibration first, so the mode-dependent table and
        /// MaxPerDataByps used below match the current channel set. It then fills AcquingParameters
        /// for normal storage, or hands off to the long-storage object.
        /// </summary>
        internal override void CreateAcquireAttribute()
        {
            ChangedAnaLog();
            AcquingParameters.AcqStorageMode = Hd.CurrHdMessage?.Timebase?.AcqLength ?? AnaChnlStorageMode.Short;
            // The scale is multiplied by 1e6 and truncated; a missing timebase counts as 1.0 and
            // gives 1000000.
            long TmbScaleExpanded = (long)((Hd.CurrHdMessage?.Timebase?.TmbScale ?? 1.0) * 1e6);
            // A missing timebase index falls back to Ts_2500ms.
            AnaChnlTimebaseIndex TmbScaleIndex = (AnaChnlTimebaseIndex)(Hd.CurrHdMessage?.Timebase?.TmbScaleIndex ?? (int)AnaChnlTimebaseIndex.Ts_2500ms);
            // Half the screen width in the same ×1e9 scaling (scale × 1e6 × 1000), less the
            // position scaled by 1e9; a missing position counts as 0.
            AcquingParameters.SettingTrigPositionByfs = TmbScaleExpanded * 1000 * VIS_XDIVS_NUM / 2 - (long)(Hd.CurrHdMessage?.Timebase?.TmbPosition * 1e9 ?? 0);
            // Bit i is set for each active channel i, so channels 1 and 3 active give 0b0101 = 5.
            // Hd.CurrHdMessage.Analog must be non-null and hold AnaChnlNum entries.
            AcquingParameters.CurrChBWModeAndActiveState = 0;
            for (var i = 0; i < ChannelIdExt.AnaChnlNum; i++)
            {
                if (Hd.CurrHdMessage.Analog[i].Active)
                    AcquingParameters.CurrChBWModeAndActiveState |= 1 << i;

            }

            // A timebase missing from the current table returns here. The mode, trigger position
            // and active mask above are already set, but the extract and period fields keep their
            // values from the previous call.
            if (NormalStorageExtractNumInterpolationNumTable.ContainsKey(TmbScaleIndex) == false)
                return;
            if (AcquingParameters.bIsLongStorageMode == false)
            {
                AcquingParameters.InterpolationNum = NormalStorageExtractNumInterpolationNumTable[TmbScaleIndex].InterpolationNum;
                AcquingParameters.HardwareExtractNum = NormalStorageExtractNumInterpolationNumTable[TmbScaleIndex].ExtractNum;
                AcquingParameters.SoftwareFifoLength = NormalStorageExtractNumInterpolationNumTable[TmbScaleIndex].SoftwareFifoLen;

                // The storage period is MaxPerDataByps × 1000 scaled by extract over
                // interpolation. With MaxPerDataByps 400, Ts_5ns gives 400 × 1000 × 1 / 200 = 2000
                // and Ts_1ms gives 400 × 1000 × 50 / 1 = 20000000.
                AcquingParameters.PerDataByfs_AtStorage = MaxPerDataByps * 1000.0 * AcquingParameters.HardwareExtractNum / AcquingParameters.InterpolationNum;
                AcquingParameters.AnaWaveDMALength = (uint)AcqedDataPool.AnalogChData.DMAData.Length;
                // With no separate post-processing step, the post-process and readback periods
                // equal the storage period.
                AcquingParameters.PerDataByfs_AfterPostProcess = AcquingParameters.PerDataByfs_AtStorage;
                AcquingParameters.PerDataByfs_Readback = AcquingParameters.PerDataByfs_AtStorage;

                // This is integer arithmetic, so the quotient truncates and can reach 0 for small
                // scales; the next line raises 0 to 1.
                AcquingParameters.Dpx_HardwareExtractNum = (ulong)(TmbScaleExpanded * VIS_XDIVS_NUM * AcquingParameters.InterpolationNum / ((int)AcquingParameters.HardwareExtractNum * (int)MaxPerDataByps) / 1000);
                AcquingParameters.Dpx_HardwareExtractNum = AcquingParameters.Dpx_HardwareExtractNum == 0 ? 1 : AcquingParameters.Dpx_HardwareExtractNum;
                // The display period multiplies in the extra display extract; with
                // Dpx_HardwareExtractNum 1 and no interpolation, it equals PerDataByfs_AtStorage.
                AcquingParameters.Dpx_PerDataByfs_AtStorage = AcquingParameters.HardwareExtractNum * MaxPerDataByps * AcquingParameters.Dpx_HardwareExtractNum * 1000;
            }
            else
            {
                // Long storage computes its own attributes from this object; with no long-storage
                // object, nothing is filled in.
                LongStorage?.CreateAcquireAttribute(this);

                
            }
        }

        /// <summary>
        /// Appends to AllChannelData rather than clearing it, using the same byte layout and shift
        /// as AnalogChannelDataSplit_LS, so AllChannelData must already hold AnaChnlNum lists.
        /// </summary>
        protected override void AnalogChannelDataSplit(int dotCount)
        {
            var activedChannelCount = ChannelIdExt.AnaChnlNum;
            for (int i = 0; i < dotCount; i++)
            {
                for (var channelIndex = 0; channelIndex < activedChannelCount; channelIndex++)
                {
                    AcqedDataPool.AnalogChData.AllChannelData[channelIndex].Add((ushort)(AcqedDataPool.AnalogChData.DMAData[i * activedChannelCount + channelIndex] << 4));
                }
            }

            // While CaliData/debug.txt exists, every split reloads ADCData.txt and resends the row
            // for the current mode, so edited calibration words reach the ADC on the next
            // acquisition.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaliData/debug.txt")))
            {
                ReadADCData();
                var activedChannel = new List<ChannelId>();
                if (Hd.CurrHdMessage != null && Hd.CurrHdMessage.Analog != null && Hd.CurrHdMessage.Analog.Length == ChannelIdExt.AnaChnlNum)
                {
                    activedChannel = Enumerable.Range(0, ChannelIdExt.AnaChnlNum).Where(x => Hd.CurrHdMessage.Analog[x].Active).Select(x => (ChannelId)(x + ChannelIdExt.MinAChId)).ToList();
                }

                SetADCCalData(activedChannel, _ADCMod);
            }
        }

        /// <summary>
        /// Order matters: ControlADC sets _ADCMod, which SetADCCalData uses to pick a row and
        /// AcqBdParallelRoadCount uses to derive MaxPerDataByps.
        /// </summary>
        private void ChangedAnaLog()
        {
            var activedChannel = new List<ChannelId>();
            if (Hd.CurrHdMessage != null && Hd.CurrHdMessage.Analog != null && Hd.CurrHdMessage.Analog.Length == ChannelIdExt.AnaChnlNum)
            {
               activedChannel = Enumerable.Range(0, ChannelIdExt.AnaChnlNum).Where(x => Hd.CurrHdMessage.Analog[x].Active).Select(x=>(ChannelId)(x + ChannelIdExt.MinAChId)).ToList();
            }

            ControlADC(activedChannel, out _ADCMod);
            SetADCCalData(activedChannel, _ADCMod);

            // 1 / (roads × 2.5e8) × 1e12 gives nominally 400 for 10 roads, 200 for 20 and 100 for
            // 40; the cast truncates any fraction.
            MaxPerDataByps = (ulong)((1.0 / ((AcqBdParallelRoadCount * 2.5e8))) * 1e12);
        }

        /// <summary>
        /// Road count per interleave mode: 10, 20 or 40, with the default arm also returning 40.
        /// </summary>
        internal override int AcqBdParallelRoadCount
        {
            get
            {
                switch (_ADCMod)
                {
                    case ADCMod.NoneInterleaved: return 10;
                    case ADCMod.TwoChannelsInterleaved: return 20;
                    case ADCMod.FourChannelsInterleaved: return 40;
                    default:
                        return 40;
                }
            }
        }

        /// <summary>
        /// Picks the calibration row for the mode and writes its six words to ADC registers
        /// 0x04–0x09. Four-interleaved uses the channel's own row 0–3, two-interleaved the pair's
        /// row 4–7, and non-interleaved row 8. Nothing is sent for an empty list, an unlisted pair,
        /// or a row index beyond the loaded rows, which is the case when no file was read.
        /// </summary>
        private void SetADCCalData(List<ChannelId> activedChannel, ADCMod adcMod)
        {
            if (activedChannel.Count == 0)
                return;
            var index = -1;
            if (adcMod == ADCMod.FourChannelsInterleaved)
            {
                // The single active channel's index, its ChannelId less MinAChId, is the row number.
                index = (int)activedChannel[0] - ChannelIdExt.MinAChId;
            }
            if (adcMod == ADCMod.TwoChannelsInterleaved)
            {
                // Two-interleaved mode comes from ControlADC only for a two-channel list, so
                // activedChannel[1] exists when the mode was derived from this same list.
                if (allowinterweaveCh.Any(x => x.Item1 == activedChannel[0] && x.Item2 == activedChannel[1]))
                {
                    index = allowinterweaveCh.First(x => x.Item1 == activedChannel[0] && x.Item2 == activedChannel[1]).Item3;
                }
            }
            if (adcMod == ADCMod.NoneInterleaved)
            {
                index = 8;
            }
            if (index == -1)
                return;
            if (index >= adcControlBytes.Count)
                return;

            // Words missing from a short row are sent as 0; a row holding three words leaves
            // registers 0x07–0x09 at 0.
            SendTo8Q2500(0, 0x04, (uint)(adcControlBytes[index].Length == 0 ? 0 : adcControlBytes[index][0]));
            SendTo8Q2500(0, 0x05, (uint)(adcControlBytes[index].Length <= 1 ? 0 : adcControlBytes[index][1]));
            SendTo8Q2500(0, 0x06, (uint)(adcControlBytes[index].Length <= 2 ? 0 : adcControlBytes[index][2]));
            SendTo8Q2500(0, 0x07, (uint)(adcControlBytes[index].Length <= 3 ? 0 : adcControlBytes[index][3]));
            SendTo8Q2500(0, 0x08, (uint)(adcControlBytes[index].Length <= 4 ? 0 : adcControlBytes[index][4]));
            SendTo8Q2500(0, 0x09, (uint)(adcControlBytes[index].Length <= 5 ? 0 : adcControlBytes[index][5]));
        }

        /// <summary>
        /// Picks the interleave mode from the active channels. An empty or null list, three or more
        /// channels, or an unlisted pair give non-interleaved; a listed pair gives two-interleaved;
        /// a single channel gives four-interleaved. It then sends the core-to-input word (register
        /// 1) and the mode word (register 2) to the ADC, and writes the FPGA output-speed and
        /// sampling-mode registers.
        /// </summary>
        internal static void ControlADC(List<ChannelId> activedChannels, out ADCMod adcmode)
        {
            var cmd1 = new ADCControl1();
            var cmd2 = new ADCControl2();

            uint outSpeed = 1;
            uint mode = 0;

            if (activedChannels == null || activedChannels.Count == 0 || activedChannels.Count >= 3 ||
                (activedChannels.Count == 2 && !allowinterweaveCh.Any(x => x.Item1 == activedChannels[0] && x.Item2 == activedChannels[1])))
            {
                cmd2.ADCMod = ADCMod.NoneInterleaved;
                outSpeed = 1;
                // Non-interleaved keeps cmd1's default one-to-one mapping of cores to inputs A–D
                // and writes speed 1 and mode 0xF0.
                mode = 0b1111_0000;
            }
            else if (activedChannels.Count == 2 && allowinterweaveCh.Any(x => x.Item1 == activedChannels[0] && x.Item2 == activedChannels[1]))
            {
                cmd2.ADCMod = ADCMod.TwoChannelsInterleaved;
                outSpeed = 2;
                // Sets bit (4 + channel id) for each of the two channels and puts 1 in the low
                // bits.
                mode = (uint)((1 << (int)activedChannels[0]) | (1 << (int)activedChannels[1]));
                mode = (mode << 4) | 1;
                // Each channel of the pair takes two cores, 1 and 3 or 2 and 4, so the pair never
                // collides. CId1 with CId4 puts A on cores 1 and 3 and D on 2 and 4; CId2 with
                // CId3 puts B on 2 and 4 and C on 1 and 3.
                if (activedChannels[0] == ChannelId.CId1 || activedChannels[0] == ChannelId.CId3)
                {
                    cmd1.SetChannel(1, ADCChannelMap[activedChannels[0]]);
                    cmd1.SetChannel(3, ADCChannelMap[activedChannels[0]]);
                }
                else
                {
                    cmd1.SetChannel(2, ADCChannelMap[activedChannels[0]]);
                    cmd1.SetChannel(4, ADCChannelMap[activedChannels[0]]);
                }

                if (activedChannels[1] == ChannelId.CId2 || activedChannels[1] == ChannelId.CId4)
                {
                    cmd1.SetChannel(2, ADCChannelMap[activedChannels[1]]);
                    cmd1.SetChannel(4, ADCChannelMap[activedChannels[1]]);
                }
                else
                {
                    cmd1.SetChannel(1, ADCChannelMap[activedChannels[1]]);
                    cmd1.SetChannel(3, ADCChannelMap[activedChannels[1]]);
                }
            }
            else
            {
                // Reached only with exactly one channel: all four cores sample it, speed is 4, and
                // mode sets bit (4 + channel id) with 0x2 in the low bits.
                cmd2.ADCMod = ADCMod.FourChannelsInterleaved;
                outSpeed = 4;
                mode = (uint)((1 << (int)activedChannels[0]) << 4 | 0x2);
                cmd1.SetChannel(1, ADCChannelMap[activedChannels[0]]);
                cmd1.SetChannel(2, ADCChannelMap[activedChannels[0]]);
                cmd1.SetChannel(3, ADCChannelMap[activedChannels[0]]);
                cmd1.SetChannel(4, ADCChannelMap[activedChannels[0]]);
            }

            adcmode = cmd2.ADCMod;
            
            // The core mapping is sent before the mode word, and the FPGA speed and mode registers
            // are written after both.
            SendTo8Q2500(0, cmd1.Address, cmd1.GetControlByte());
            SendTo8Q2500(0, cmd2.Address, cmd2.GetControlByte());
            Hd.currProduct.AcqBd.WriteToAllFpga(FifoCtrl_OutSpeed, outSpeed);
            Hd.currProduct.AcqBd.WriteToAllFpga(ChMode_SamplingMode, mode);
        }

        /// <summary>
        /// Value for ADC register 1: which input each of the four cores samples, plus the sync and
        /// control bits. new ADCControl1() runs the explicit parameterless constructor, so it
        /// starts with cores on A–D and Sync 1, not all zeros.
        /// </summary>
        private struct ADCControl1
        {
            public readonly byte Address;
            public ADCChannel ADC1;
            public ADCChannel ADC2;
            public ADCChannel ADC3;
            public ADCChannel ADC4;
            public byte Sync;
            public ADCSyncType SyncType;
            public ADCSyncEdge SyncEdge;
            public bool PG1;
            public bool RST;
            public ADCControl1(ADCChannel ch1 = ADCChannel.ChannelA, ADCChannel ch2 = ADCChannel.ChannelB, ADCChannel ch3 = ADCChannel.ChannelC, ADCChannel ch4 = ADCChannel.ChannelD)
            {
                Address = 0b001;
                ADC1 = ch1;
                ADC2 = ch2;
                ADC3 = ch3;
                ADC4 = ch4;
                Sync = 0b0001;
                SyncType = ADCSyncType.AutoSync;
                SyncEdge = ADCSyncEdge.PosEdge;
                PG1 = false;
                RST = false;
            }

            public ADCControl1() : this(ADCChannel.ChannelA, ADCChannel.ChannelB, ADCChannel.ChannelC, ADCChannel.ChannelD)
            {
            }

            /// <summary>
            /// An index of 1 or below selects core 1, 2 and 3 select those cores, and any higher
            /// index selects core 4.
            /// </summary>
            public void SetChannel(int chindex = 1, ADCChannel adcChannel = ADCChannel.ChannelA)
            {
                if (chindex <= 1)
                    ADC1 = adcChannel;
                else if (chindex == 2)
                    ADC2 = adcChannel;
                else if (chindex == 3)
                    ADC3 = adcChannel;
                else
                    ADC4 = adcChannel;
            }

            /// <summary>
            /// Layout: bit pairs 15–14, 13–12, 11–10 and 9–8 hold cores 4 down to 1; bits 7–4 hold
            /// Sync, bit 3 SyncType, bit 2 SyncEdge, bit 1 PG1 and bit 0 RST. Defaults give 0xC000
            /// | 0x2000 | 0x0400 | 0x0010 = 0xE410, and all cores on ChannelB give 0x5510.
            /// </summary>
            public ushort GetControlByte()
            {
                ushort result = 0;
                result |= (ushort)(((byte)ADC4 & 0x3) << 14);
                result |= (ushort)(((byte)ADC3 & 0x3) << 12);
                result |= (ushort)(((byte)ADC2 & 0x3) << 10);
                result |= (ushort)(((byte)ADC1 & 0x3) << 8);
                result |= (ushort)((Sync & 0xF) << 4);
                result |= (ushort)(((byte)SyncType & 0x1) << 3);
                result |= (ushort)(((byte)SyncEdge & 0x1) << 2);
                result |= (ushort)((PG1 ? 1 : 0) << 1);
                result |= (ushort)((RST ? 1 : 0) << 0);
                return result;
            }

        }

        /// <summary>
        /// Value for ADC register 2, carrying the interleave mode and the LVDS output amplitude;
        /// the parameterless constructor gives non-interleaved mode with amplitude 0b100.
        /// </summary>
        private struct ADCControl2
        {
            public readonly byte Address;
            public byte Reserved1;
            public ADCMod ADCMod;
            public byte Reserved2;
            public byte LVDSOutputAmplitude;
            public byte Reserved3;
            public byte RegDelay;

            public ADCControl2(ADCMod adcmod = ADCMod.NoneInterleaved)
            {
                ADCMod = adcmod;
                Reserved1 = 0;
                Reserved2 = 0;
                Reserved3 = 0;
                LVDSOutputAmplitude = 0b100;
                RegDelay = 0;
                Address = 0b010;
            }

            public ADCControl2() : this(ADCMod.NoneInterleaved)
            {
            }

            /// <summary>
            /// Layout: bits 15–14 Reserved1, 13–12 mode, bit 11 Reserved2, 10–8 amplitude, 7–4
            /// Reserved3, 2–0 RegDelay; bit 3 is never set. Defaults give 0x3000 | 0x0400 = 0x3400,
            /// two-interleaved gives 0x2400 and four-interleaved 0x0400.
            /// </summary>
            public ushort GetControlByte()
            {
                ushort result = 0;
                result |= (ushort)((Reserved1 & 0x3) << 14);
                result |= (ushort)(((byte)ADCMod & 0x3) << 12);
                result |= (ushort)((Reserved2 & 0x1) << 11);
                result |= (ushort)((LVDSOutputAmplitude & 0x7) << 8);
                result |= (ushort)((Reserved3 & 0xF) << 4);
                result |= (ushort)(RegDelay & 0x7);
                return result;
            }
        }

        /// <summary>
        /// Values are the 2-bit core input selectors packed into ADCControl1.
        /// </summary>
        private enum ADCChannel : byte
        {
            ChannelA = 0,
            ChannelB = 1,
            ChannelC = 2,
            ChannelD = 3,
        }

        /// <summary>
        /// Values are the raw 2-bit field written by ADCControl2, so renumbering them changes what
        /// the ADC receives.
        /// </summary>
        internal enum ADCMod : byte
        {
            FourChannelsInterleaved = 0,
            TwoChannelsInterleaved = 0b10,
            NoneInterleaved = 0b11,

        }

        /// <summary>
        /// Value is the single bit placed at bit 2 of the register 1 word.
        /// </summary>
        private enum ADCSyncEdge : byte
        {
            PosEdge = 0,
            NegEdge = 1
        }

        /// <summary>
        /// Value is the single bit placed at bit 3 of the register 1 word.
        /// </summary>
        private enum ADCSyncType : byte
        {
            AutoSync = 0,
            ClockStop = 1,
        }

        /// <summary>
        /// One timebase row: an extract number, two interpolation factors whose product is
        /// InterpolationNum, and two FIFO lengths. The three-argument constructor fixes both
        /// factors at 1, which makes InterpolationNumControlByte 1.
        /// </summary>
        private class TorroTraExtractNumInterpolation
        {
            /// <summary>
            /// 抽取数
            /// </summary>
            public uint ExtractNum { get; }

            /// <summary>
            /// 插值总数
            /// </summary>
            public uint InterpolationNum => FirstInterpolationNum * SecondInterpolationNum;

            public uint FirstInterpolationNum { get; } = 1;

            /// <summary>
            /// 第二个插值
            /// </summary>
            public uint SecondInterpolationNum { get; } = 1;

            /// <summary>
            /// DSP中用于插值的控制字
            /// </summary>
            public uint InterpolationNumControlByte => InterpolationNum == 1 ? 1 : FirstInterpolationNum << 8 | SecondInterpolationNum & 0xFF;

            public uint HardwareFifoLen { get; }

            /// <summary>
            /// 电脑后处理1秒屏幕宽度的数据量
            /// </summary>
            public uint SoftwareFifoLen { get; }

            public TorroTraExtractNumInterpolation(uint extractNum, uint firstInterpolationNum, uint secondInterpolationNum, uint hardwareFifoLen, uint softwareFifoLen)
            {
                ExtractNum = extractNum;
                FirstInterpolationNum = firstInterpolationNum;
                SecondInterpolationNum = secondInterpolationNum;
                HardwareFifoLen = hardwareFifoLen;
                SoftwareFifoLen = softwareFifoLen;
            }

            public TorroTraExtractNumInterpolation(uint extractNum, uint hardwareFifoLen, uint softwareFifoLen)
            {
                ExtractNum = extractNum;
                FirstInterpolationNum = 1;
                SecondInterpolationNum = 1;
                HardwareFifoLen = hardwareFifoLen;
                SoftwareFifoLen = softwareFifoLen;
            }
        }

        #endregion ADC8Q2500
    }
}
