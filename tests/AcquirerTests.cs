/*
 * Tests the product's analog acquirer by reading back the register writes it records on the
 * acquisition board. Helpers rebuild the shared message and product for each test, turn the
 * recorded writes into ADC SPI frames, and lay out a calibration file in a CaliData folder beside
 * the test binaries. Each test runs Init, CreateAcquireAttribute and
 * ConfigExtractProcessRoadParameters in that order, as far as it needs. It then checks the last
 * value written to chosen registers, the computed AcquingParameters or the split channel arrays.
 * CaliData is deleted before and after every test, so a file one test writes never reaches
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmevia.Teltevex.Dso;
using Telmevia.Teltevex.Dso.ComModel;
using Telmevia.Teltevex.Dso.Hardware;
using Xunit;
using static Telmevia.Teltevex.Dso.Hardware.AcqBdReg.W;

// Hd is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dso.Tests
{
    /// <summary>
    /// Each test joins the product as the start does and drives the acquirer through it.
    /// </summary>
    public class AcquirerTests : IDisposable
    {
        /// <summary>
        /// Files written here sit in the folder the acquirer reads beside the running binaries.
        /// </summary>
        private static readonly string CaliDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaliData");

        public AcquirerTests()
        {
            // Clears a CaliData folder left behind by an earlier test that failed before cleanup.
            Dispose();
            // Fresh debug flags, so Afc, Pfc or ADC debug mode set by one test start false in the
            // next.
            Hd.CurrDebugVarints = new DebugVarints();
        }

        public void Dispose()
        {
            if (Directory.Exists(CaliDir))
                Directory.Delete(CaliDir, true);
        }

        /// <summary>
        /// Builds an AnaChnlNum-long analog array with Active set by index, at a 1 ms scale and
        /// position. It then makes a product sized for three bytes per channel, the twelve bytes
        /// the split test uses.
        /// </summary>
        private static Product_TorroTra_MSO7000X Join(int[] active, AnaChnlTimebaseIndex timebase = AnaChnlTimebaseIndex.Ts_1ms, AnaChnlAcqMode acqMode = AnaChnlAcqMode.Normal, AnaChnlStorageMode length = AnaChnlStorageMode.Short)
        {
            Hd.CurrHdMessage = new HdMessage
            {
                Analog = Enumerable.Range(0, ChannelIdExt.AnaChnlNum).Select(x => new AnalogMessage { Active = active.Contains(x) }).ToArray(),
                Timebase = new TimebaseMessage { TmbScaleIndex = (int)timebase, TmbScale = 1e-3, TmbPosition = 1e-3, AcqMode = acqMode, AcqLength = length },
            };
            Hd.currProduct = new Product_TorroTra_MSO7000X(3 * ChannelIdExt.AnaChnlNum);
            return Hd.currProduct;
        }

        /// <summary>
        /// The 24-bit SPI frames sent to the ADC, as (address, command).
        /// </summary>
        private static List<(uint, uint)> AdcFrames(AcqBd board)
        {
            // Pairs each H16 write with the most recent L8 write. The address is bits 8 to 14 of
            // H16, so bit 15 is dropped. The command is the low byte of H16 followed by L8. For
            // example, H16 = 0x0144 and L8 = 0x10 give address 1 and command 0x4410. An H16 sent
            // before any L8 gets low byte 0.
            var frames = new List<(uint, uint)>();
            uint low8 = 0;
            foreach (var (reg, value) in board.Writes)
            {
                if (reg == Adc_DataCmdL8)
                    low8 = value;
                if (reg == Adc_DataCmdH16)
                    frames.Add(((value >> 8) & 0x7F, ((value << 8) | low8) & 0xFFFF));
            }
            return frames;
        }

        /// <summary>
        /// Frames at address 4 and up carry calibration words; addresses 1 and 2 are the interleave
        /// control frames checked separately.
        /// </summary>
        private static uint[] CorrectionWords(AcqBd board) => AdcFrames(board).Where(x => x.Item1 >= 4).Select(x => x.Item2).ToArray();

        /// <summary>
        /// Last throws if the register was never written, which fails the test.
        /// </summary>
        private static uint LastWrite(AcqBd board, AcqBdReg.W reg) => board.Writes.Last(x => x.Reg == reg).Value;

        /// <summary>
        /// Row r holds words 0xr1–0xr6, except row 4 (C12), which is short.
        /// </summary>
        private static void WriteADCData(int rowBase = 0)
        {
            // Nine rows, 0 to 8. With rowBase 0, row 2 is "L2,21,22,23,24,25,26"; with rowBase 1
            // the same row holds 31 to 36.
            Directory.CreateDirectory(CaliDir);
            File.WriteAllLines(Path.Combine(CaliDir, "ADCData.txt"), Enumerable.Range(0, 9).Select(r =>
                r == 4 ? "C12,41,42" : $"L{r}," + string.Join(",", Enumerable.Range(1, 6).Select(k => ((rowBase + r) * 16 + k).ToString("X")))));
        }

        [Fact]
        public void StartPrintsWritesParametersAndSamples()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var settings = Path.Combine(dir, "settings.json");
            var samples = Path.Combine(dir, "samples.bin");
            // Index 19 is passed by number, and AcqMode uses the enum name as read by the string
            // converter.
            File.WriteAllText(settings, """
                { "Analog": [ { "Active": true }, { "Active": true }, { "Active": true }, { "Active": true } ],
                  "Timebase": { "TmbScaleIndex": 19, "TmbScale": 0.001, "TmbPosition": 0, "AcqMode": "Peak", "AcqLength": "Short" } }
                """);
            File.WriteAllBytes(samples, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 });
            var output = new StringWriter();
            var console = Console.Out;
            // Main prints to Console, so output is captured here and the original writer is
            // restored in finally even when an assert throws.
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new[] { settings, samples }));
            }
            finally
            {
                Console.SetOut(console);
                Directory.Delete(dir, true);
            }

            var text = output.ToString();
            // A Peak-mode acquisition with all four channels active writes 1 to the decimation
            // mode, and the board's writes appear in the captured text.
            Assert.Contains("write Decimation_DecimationMode = 0x1", text);
            Assert.Contains("HardwareExtractNum = 50", text);
            // CH2 is bytes 1 and 5, each shifted left by 4.
            Assert.Contains("CH2: 0x0010 0x0050", text);
        }

        /// <summary>
        /// One active channel uses the four-channel interleave, with out speed 4. Channels 0 and 1
        /// use the two-channel interleave, with out speed 2. Any other set falls to the
        /// non-interleaved mode, with out speed 1. That includes a set of channels 0 and 1 when the
        /// analog array has only three entries.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0, 1 }, 4, 0x4410u, 0x2400u, 2u, 0x31u)]
        [InlineData(new[] { 3 }, 4, 0xFF10u, 0x0400u, 4u, 0x82u)]
        [InlineData(new[] { 0, 1, 2 }, 4, 0xE410u, 0x3400u, 1u, 0xF0u)]
        [InlineData(new[] { 0, 2 }, 4, 0xE410u, 0x3400u, 1u, 0xF0u)]
        [InlineData(new[] { 0, 1 }, 3, 0xE410u, 0x3400u, 1u, 0xF0u)]
        public void ActiveChannelsPickTheAdcInterleaveMode(int[] active, int analogCount, uint control1, uint control2, uint outSpeed, uint samplingMode)
        {
            var product = Join(active);
            // Shortens the message to analogCount entries after Join, so only the array length
            // differs from the matching row.
            Hd.CurrHdMessage.Analog = Hd.CurrHdMessage.Analog.Take(analogCount).ToArray();
            product.Acquirer_AnalogChannel.Init();

            // Init alone sends exactly two ADC frames, to addresses 1 and 2.
            Assert.Equal(new[] { (1u, control1), (2u, control2) }, AdcFrames(product.AcqBd));
            Assert.Equal(outSpeed, LastWrite(product.AcqBd, FifoCtrl_OutSpeed));
            Assert.Equal(samplingMode, LastWrite(product.AcqBd, ChMode_SamplingMode));
        }

        /// <summary>
        /// Four-channel interleave takes row 2 and 40 roads, and two-channel takes the short row 4,
        /// padded with zeros to six words. Non-interleaved takes row 8 and 10 roads.
        /// </summary>
        [Theory]
        [InlineData(new[] { 2 }, new uint[] { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26 }, 40)]
        [InlineData(new[] { 0, 1 }, new uint[] { 0x41, 0x42, 0, 0, 0, 0 }, 20)]
        [InlineData(new[] { 0, 1, 2, 3 }, new uint[] { 0x81, 0x82, 0x83, 0x84, 0x85, 0x86 }, 10)]
        public void TheModePicksTheCorrectionRowAndTheRoadCount(int[] active, uint[] words, int roads)
        {
            WriteADCData();
            var product = Join(active);
            product.Acquirer_AnalogChannel.CreateAcquireAttribute();

            Assert.Equal(words, CorrectionWords(product.AcqBd));
            Assert.Equal(roads, product.Acquirer_AnalogChannel.AcqBdParallelRoadCount);
        }

        [Fact]
        public void AnAdcDataFileThatFailsToParseSendsNoCorrectionWords()
        {
            Directory.CreateDirectory(CaliDir);
            // ZZ is not a hex word, so the file fails to parse.
            File.WriteAllText(Path.Combine(CaliDir, "ADCData.txt"), "C1,ZZ\n");
            var product = Join(new[] { 0 });
            product.Acquirer_AnalogChannel.CreateAcquireAttribute();

            Assert.Empty(CorrectionWords(product.AcqBd));
        }

        [Fact]
        public void NormalStorageParametersComeFromTheTimebaseAndAnLaOnlyTimebaseKeepsThem()
        {
            var acquirer = Join(new[] { 0, 2 }).Acquirer_AnalogChannel;
            acquirer.Init();
            acquirer.CreateAcquireAttribute();

            var parameters = acquirer.AcquingParameters;
            // Ts_1ms extracts 50 dots at a time. At 400 ps a sample that stores one dot every 20
            // ns, which is 20,000,000 fs.
            Assert.Equal(50ul, parameters.HardwareExtractNum);
            Assert.Equal(1u, parameters.InterpolationNum);
            Assert.Equal(25000u, parameters.SoftwareFifoLength);
            Assert.Equal(20_000_000.0, parameters.PerDataByfs_AtStorage);
            // Bits 0 and 2 match active channels 0 and 2.
            Assert.Equal(0b0101, parameters.CurrChBWModeAndActiveState);
            Assert.Equal(1ul, parameters.Dpx_HardwareExtractNum);
            Assert.Equal(20_000_000.0, parameters.Dpx_PerDataByfs_AtStorage);

            // Ts_2_5ns is not handled on the analog path, so the second call must leave the
            // earlier values in place.
            Hd.CurrHdMessage.Timebase.TmbScaleIndex = (int)AnaChnlTimebaseIndex.Ts_2_5ns;
            acquirer.CreateAcquireAttribute();
            Assert.Equal(50ul, parameters.HardwareExtractNum);
            Assert.Equal(20_000_000.0, parameters.PerDataByfs_AtStorage);
        }

        [Fact]
        public void FromTs25usEveryAdcModeStoresAtTheSamePeriod()
        {
            // Non-interleaved, two-channel and four-channel interleave.
            var modes = new[] { new[] { 0, 1, 2, 3 }, new[] { 0, 1 }, new[] { 2 } };
            // This steps through the enum values from Ts_25us to Ts_2500s in order, so the loop
            // relies on them being consecutive.
            for (var timebase = AnaChnlTimebaseIndex.Ts_25us; timebase <= AnaChnlTimebaseIndex.Ts_2500s; timebase++)
            {
                var periods = modes.Select(active =>
                {
                    var acquirer = Join(active, timebase).Acquirer_AnalogChannel;
                    acquirer.CreateAcquireAttribute();
                    return acquirer.AcquingParameters.PerDataByfs_AtStorage;
                }).Distinct();
                Assert.True(periods.Count() == 1, $"{timebase}: {string.Join(", ", periods)}");
            }
        }

        /// <summary>
        /// At Ts_2500s the decimation count is split into 16-bit words: M16 0x05F5 above L16 0xE100
        /// gives 100,000,000, with H16 zero. At the two short timebases Afc and Pfc come out
        /// enabled.
        /// </summary>
        [Theory]
        [InlineData(AnaChnlTimebaseIndex.Ts_5ns, AnaChnlAcqMode.Peak, 1u, 0x140Au, 3200u, 1u, 0u, 1u, true)]
        [InlineData(AnaChnlTimebaseIndex.Ts_12_5ns, AnaChnlAcqMode.Average, 1u, 0x0A0Au, 8000u, 1u, 0u, 3u, true)]
        [InlineData(AnaChnlTimebaseIndex.Ts_2500s, AnaChnlAcqMode.Normal, 0u, 1u, 16000u, 0xE100u, 0x05F5u, 0u, false)]
        public void ExtractionAndProcessingRegistersFollowTheTimebaseAndMode(AnaChnlTimebaseIndex timebase, AnaChnlAcqMode acqMode, uint interpolating, uint ratio, uint fifoThreshold, uint decimationL16, uint decimationM16, uint decimationMode, bool afcAndPfc)
        {
            var product = Join(new[] { 0, 1, 2, 3 }, timebase, acqMode);
            product.Acquirer_AnalogChannel.Init();
            product.Acquirer_AnalogChannel.CreateAcquireAttribute();
            product.Acquirer_AnalogChannel.ConfigExtractProcessRoadParameters();

            Assert.Equal(interpolating, LastWrite(product.AcqBd, (AcqBdReg.W)33000));
            Assert.Equal(ratio, LastWrite(product.AcqBd, Interpolate_Ratio));
            Assert.Equal(fifoThreshold, LastWrite(product.AcqBd, Interpolate_inter_fifo_prog_full_thresh));
            Assert.Equal(decimationL16, LastWrite(product.AcqBd, Decimation_Decimation_L16));
            Assert.Equal(decimationM16, LastWrite(product.AcqBd, Decimation_Decimation_M16));
            Assert.Equal(0u, LastWrite(product.AcqBd, Decimation_Decimation_H16));
            Assert.Equal(decimationMode, LastWrite(product.AcqBd, Decimation_DecimationMode));
            // Short storage writes 0 to the storage mode.
            Assert.Equal(0u, LastWrite(product.AcqBd, LSCtrl_StorageMode));
            Assert.Equal(afcAndPfc, Hd.CurrDebugVarints.bEnable_AcqBd_Afc);
            Assert.Equal(afcAndPfc, Hd.CurrDebugVarints.bEnable_AcqBd_Pfc);
        }

        [Fact]
        public void AdcDebugModeLeavesAfcAndPfcAlone()
        {
            // This is set after the constructor's reset, and before Join.
            Hd.CurrDebugVarints.bEnable_AdcDataDebugMode = true;
            var acquirer = Join(new[] { 0 }, AnaChnlTimebaseIndex.Ts_5ns).Acquirer_AnalogChannel;
            acquirer.CreateAcquireAttribute();
            acquirer.ConfigExtractProcessRoadParameters();

            // Both flags stay at their reset value of false.
            Assert.False(Hd.CurrDebugVarints.bEnable_AcqBd_Afc);
            Assert.False(Hd.CurrDebugVarints.bEnable_AcqBd_Pfc);
        }

        [Fact]
        public void SplitPutsEachByteInItsChannelShiftedLeftBy4()
        {
            var acquirer = Join(new[] { 0 }).Acquirer_AnalogChannel;
            var pool = acquirer.AcqedDataPool.AnalogChData;
            // Byte i goes to channel i mod 4, dot i / 4, shifted left by 4. Channel 0 gets bytes
            // 0xAB, 4 and 8, and channel 3 gets 3, 7 and 0xFF.
            new byte[] { 0xAB, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 0xFF }.CopyTo(pool.DMAData, 0);
            acquirer.SplitChannelData(3);
            // A second split of the same buffer gives the same arrays, so each call replaces the
            // channel data and does not append to it.
            acquirer.SplitChannelData(3);

            Assert.Equal(new ushort[] { 0x0AB0, 0x0040, 0x0080 }, pool.AllChannelData[0]);
            Assert.Equal(new ushort[] { 0x0030, 0x0070, 0x0FF0 }, pool.AllChannelData[3]);
        }

        [Fact]
        public void SplitResendsReloadedCorrectionWordsWhileDebugFileExists()
        {
            WriteADCData();
            var product = Join(new[] { 2 });
            product.Acquirer_AnalogChannel.CreateAcquireAttribute();
            // Clearing the log leaves only what the split sends.
            product.AcqBd.Writes.Clear();
            WriteADCData(rowBase: 1);
            File.WriteAllText(Path.Combine(CaliDir, "debug.txt"), "");
            // With debug.txt present, the split reloads ADCData.txt and resends row 2 from the new
            // file, which now holds 31 to 36.
            product.Acquirer_AnalogChannel.SplitChannelData(1);

            Assert.Equal(new uint[] { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36 }, CorrectionWords(product.AcqBd));
        }

        [Fact]
        public void LongStorageSetsItsParametersRegistersAndReadsBack()
        {
            var product = Join(new[] { 0, 1, 2, 3 }, length: AnaChnlStorageMode.Long);
            var acquirer = product.Acquirer_AnalogChannel;
            acquirer.Init();
            acquirer.CreateAcquireAttribute();
            acquirer.ConfigExtractProcessRoadParameters();

            // Ts_1ms extracts 50 at 400 ps: 20 ns a dot, 500,000 dots a screen and 31,250 DDR
            // addresses; the trigger, 1 ms left of the centre, falls 200,000 dots in.
            var parameters = acquirer.AcquingParameters;
            Assert.Equal(50ul, parameters.HardwareExtractNum);
            Assert.Equal(1u, parameters.InterpolationNum);
            Assert.Equal(20_000_000.0, parameters.PerDataByfs_AtStorage);
            Assert.Equal(new uint[] { 0, 12500, 31250, 31250 }, new[] { parameters.LS_Addr_FirstSegment, parameters.LS_Addr_PreTrig, parameters.LS_SegmentAddrCount, parameters.LS_Addr_TrigTable });
            // After storage mode 1, the segment and trigger-table addresses are written twice,
            // first as 0 and 12500, then as 31250 and 31250. Each value is split into 16-bit L and
            // H halves, and H is 0 because these values fit in 16 bits.
            Assert.Equal(new[]
            {
                (LSCtrl_StorageMode, 1u),
                (LSCtrl_SegmentBeginAddr_L, 0u), (LSCtrl_SegmentBeginAddr_H, 0u),
                (LSCtrl_TrigAddrTableStartAddr_L, 12500u), (LSCtrl_TrigAddrTableStartAddr_H, 0u),
                (LSCtrl_SegmentBeginAddr_L, 31250u), (LSCtrl_SegmentBeginAddr_H, 0u),
                (LSCtrl_TrigAddrTableStartAddr_L, 31250u), (LSCtrl_TrigAddrTableStartAddr_H, 0u),
            }, product.AcqBd.Writes.SkipWhile(x => x.Reg != LSCtrl_StorageMode));

            // Read-back uses the same byte layout as the split: byte 7, 0xAB, is channel 3's
            // second dot.
            var channels = product.LongStorage.ReadBack(new byte[] { 0, 1, 2, 3, 4, 5, 6, 0xAB });
            Assert.Equal(new ushort[] { 0x0000, 0x0040 }, channels[0]);
            Assert.Equal(new ushort[] { 0x0030, 0x0AB0 }, channels[3]);
        }
    }
}
