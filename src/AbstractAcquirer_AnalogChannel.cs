using System.Collections.Generic;
using System.Linq;
using Telmevia.Teltevex.Dso.ComModel;
using Telmevia.Teltevex.Dso.Hardware.Calibration.Data.Base;
using Telmevia.Teltevex.Dso.MathExt;

namespace Telmevia.Teltevex.Dso.Hardware.Driver
{
    /// <summary>
    /// The base of every analog-channel acquirer: its parameters, its data pool and its long storage.
    /// </summary>
    public abstract class AbstractAcquirer_AnalogChannel
    {
        internal AcquingParameters AcquingParameters { get; private set; } = new AcquingParameters();

        internal AcqedDataPool AcqedDataPool { get; } = new AcqedDataPool();

        internal AbstractAnalogChannel_LongStorage LongStorage { get; set; }

        /// <summary>
        /// The ADC sample period in picoseconds.
        /// </summary>
        protected abstract ulong MaxPerDataByps { get; set; }

        internal abstract int AcqBdParallelRoadCount { get; }

        internal abstract bool IsNeedPostProcessByMatlab { get; }

        internal abstract List<List<ChannelBdAdcInputDefine>> FirstInitChannelBdAdcInputDefines { get; }

        internal abstract Dictionary<int, List<List<ChannelBdAdcInputDefine>>> ChannelBdAdcInputDefines { get; }

        internal abstract Dictionary<AnaChnlTimebaseIndex, ExtractNumInterpolationNumPair> LA_ExtractInterpolationNumTable { get; }

        /// <summary>
        /// An acquirer starts from default parameters.
        /// </summary>
        internal virtual void Init()
        {
            AcquingParameters = new AcquingParameters();
        }

        internal abstract void CreateAcquireAttribute();

        internal abstract void ConfigExtractProcessRoadParameters();

        /// <summary>
        /// This appends dotCount samples from the DMA buffer to each channel's list.
        /// </summary>
        protected abstract void AnalogChannelDataSplit(int dotCount);

        /// <summary>
        /// This empties the channel lists, then splits dotCount samples into them.
        /// </summary>
        internal void SplitChannelData(int dotCount)
        {
            AcqedDataPool.AnalogChData.AllChannelData.ForEach(x => x.Clear());
            AnalogChannelDataSplit(dotCount);
        }
    }

    public class AcqedDataPool
    {
        public AnalogChannelData AnalogChData { get; } = new AnalogChannelData();
    }

    public class AnalogChannelData
    {
        /// <summary>
        /// The bytes the board's DMA delivers.
        /// </summary>
        public byte[] DMAData { get; set; }

        /// <summary>
        /// One list of samples per analog channel.
        /// </summary>
        public List<List<ushort>> AllChannelData { get; } = Enumerable.Range(0, ChannelIdExt.AnaChnlNum).Select(x => new List<ushort>()).ToList();
    }

    /// <summary>
    /// The acquisition parameters worked out for the current settings. Times are in femtoseconds.
    /// </summary>
    public class AcquingParameters
    {
        public AnaChnlStorageMode AcqStorageMode { get; set; }

        public bool bIsLongStorageMode => AcqStorageMode == AnaChnlStorageMode.Long;

        public long SettingTrigPositionByfs { get; set; }

        /// <summary>
        /// Bit i is set while analog channel i is active.
        /// </summary>
        public int CurrChBWModeAndActiveState { get; set; }

        public uint InterpolationNum { get; set; }

        public ulong HardwareExtractNum { get; set; }

        public uint SoftwareFifoLength { get; set; }

        public double PerDataByfs_AtStorage { get; set; }

        public double PerDataByfs_AfterPostProcess { get; set; }

        public double PerDataByfs_Readback { get; set; }

        public uint AnaWaveDMALength { get; set; }

        public ulong Dpx_HardwareExtractNum { get; set; }

        public double Dpx_PerDataByfs_AtStorage { get; set; }

        /// <summary>
        /// The DDR address of the first segment.
        /// </summary>
        public uint LS_Addr_FirstSegment { get; set; }

        /// <summary>
        /// The DDR address the trigger falls on.
        /// </summary>
        public uint LS_Addr_PreTrig { get; set; }

        /// <summary>
        /// The DDR addresses one segment (one screen) takes.
        /// </summary>
        public uint LS_SegmentAddrCount { get; set; }

        /// <summary>
        /// The DDR address of the trigger table, right after the segment.
        /// </summary>
        public uint LS_Addr_TrigTable { get; set; }
    }
}
