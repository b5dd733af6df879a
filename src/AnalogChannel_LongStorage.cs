using System;
using System.Collections.Generic;
using Telmevia.Teltevex.Dso.ComModel;
using static Telmevia.Teltevex.Dso.ComModel.Constants;

namespace Telmevia.Teltevex.Dso.Hardware.Driver
{
    /// <summary>
    /// The long storage keeps whole screens in the board's DDR and reads them back.
    /// </summary>
    public abstract class AbstractAnalogChannel_LongStorage
    {
        internal LongStorageAcqAttribute AcqAttribute { get; } = new LongStorageAcqAttribute();

        /// <summary>
        /// This fills the acquirer's parameters for long storage from the settings message.
        /// </summary>
        internal abstract void CreateAcquireAttribute(AbstractAcquirer_AnalogChannel acquirer);
    }

    /// <summary>
    /// What the acquirer tells its long storage: how to parse DMA bytes, how to find the extract
    /// count of a timebase, and the storage's sizes.
    /// </summary>
    public class LongStorageAcqAttribute
    {
        internal Action<byte[], int, List<List<ushort>>, int> ParseChannelDataFromDMA { get; private set; }

        internal Func<AnaChnlTimebaseIndex, uint> GetLongStorageHardwareExtractNum { get; private set; }

        /// <summary>
        /// The ADC sample period in picoseconds.
        /// </summary>
        public ulong MaxPerDataByps { get; set; }

        public uint DDR_PerAddrStoreDots { get; set; }

        public int PerChannelDotsBytes { get; set; }

        internal void HookParseChannelDataFromDMA(Action<byte[], int, List<List<ushort>>, int> parse) => ParseChannelDataFromDMA = parse;

        internal void HookGetLongStorageHardwareExtractNum(Func<AnaChnlTimebaseIndex, uint> getExtractNum) => GetLongStorageHardwareExtractNum = getExtractNum;
    }

    public class AnalogChannel_LongStorage : AbstractAnalogChannel_LongStorage
    {
        /// <summary>
        /// The channel lists the last read-back filled, one per analog channel.
        /// </summary>
        internal List<List<ushort>> ChannelData { get; } = new List<List<ushort>>();

        internal override void CreateAcquireAttribute(AbstractAcquirer_AnalogChannel acquirer)
        {
            var timebase = Hd.CurrHdMessage.Timebase;
            var parameters = acquirer.AcquingParameters;
            parameters.HardwareExtractNum = AcqAttribute.GetLongStorageHardwareExtractNum((AnaChnlTimebaseIndex)timebase.TmbScaleIndex);
            parameters.InterpolationNum = 1;
            parameters.PerDataByfs_AtStorage = AcqAttribute.MaxPerDataByps * 1000.0 * parameters.HardwareExtractNum;
            parameters.PerDataByfs_AfterPostProcess = parameters.PerDataByfs_AtStorage;
            parameters.PerDataByfs_Readback = parameters.PerDataByfs_AtStorage;

            // One segment holds one screen. The trigger sits at the screen's centre, moved left by
            // the timebase position, and stays on the screen.
            var screenDots = (long)Math.Round(timebase.TmbScale * VIS_XDIVS_NUM * 1e15 / parameters.PerDataByfs_AtStorage);
            var preTrigDots = Math.Clamp((long)Math.Round((timebase.TmbScale * VIS_XDIVS_NUM / 2 - timebase.TmbPosition) * 1e15 / parameters.PerDataByfs_AtStorage), 0, screenDots);
            var perAddrDots = AcqAttribute.DDR_PerAddrStoreDots;
            parameters.LS_Addr_FirstSegment = 0;
            parameters.LS_SegmentAddrCount = (uint)((screenDots + perAddrDots - 1) / perAddrDots);
            parameters.LS_Addr_PreTrig = parameters.LS_Addr_FirstSegment + (uint)(preTrigDots / perAddrDots);
            parameters.LS_Addr_TrigTable = parameters.LS_Addr_FirstSegment + parameters.LS_SegmentAddrCount;
        }

        /// <summary>
        /// This parses DMA bytes read back from the DDR into ChannelData and returns it.
        /// </summary>
        internal List<List<ushort>> ReadBack(byte[] dmaBuff)
        {
            AcqAttribute.ParseChannelDataFromDMA(dmaBuff, dmaBuff.Length / AcqAttribute.PerChannelDotsBytes, ChannelData, ChannelIdExt.AnaChnlNum);
            return ChannelData;
        }
    }
}
