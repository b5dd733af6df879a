namespace Telmevia.Teltevex.Dso.ComModel
{
    public static class Constants
    {
        /// <summary>
        /// The screen is 10 divisions wide.
        /// </summary>
        public const int VIS_XDIVS_NUM = 10;
    }

    /// <summary>
    /// The analog channels. Their values 0–3 are the bit positions of the sampling-mode mask.
    /// </summary>
    public enum ChannelId
    {
        CId1 = 0,
        CId2 = 1,
        CId3 = 2,
        CId4 = 3,
    }

    public static class ChannelIdExt
    {
        public const int AnaChnlNum = 4;

        /// <summary>
        /// Channel index 0 of the settings message maps to this ChannelId value.
        /// </summary>
        public const int MinAChId = (int)ChannelId.CId1;
    }

    /// <summary>
    /// The timebases in ascending time order, so a smaller value is a faster timebase.
    /// </summary>
    public enum AnaChnlTimebaseIndex
    {
        Ts_500ps,
        Ts_1_25ns,
        Ts_2_5ns,
        Ts_5ns,
        Ts_12_5ns,
        Ts_25ns,
        Ts_50ns,
        Ts_125ns,
        Ts_250ns,
        Ts_500ns,
        Ts_1us,
        Ts_2us,
        Ts_5us,
        Ts_10us,
        Ts_25us,
        Ts_50us,
        Ts_125us,
        Ts_250us,
        Ts_500us,
        Ts_1ms,
        Ts_2_5ms,
        Ts_5ms,
        Ts_12_5ms,
        Ts_25ms,
        Ts_50ms,
        Ts_125ms,
        Ts_250ms,
        Ts_500ms,
        Ts_1250ms,
        Ts_2500ms,
        Ts_5s,
        Ts_12_5s,
        Ts_25s,
        Ts_50s,
        Ts_125s,
        Ts_250s,
        Ts_500s,
        Ts_1250s,
        Ts_2500s,
    }

    public enum AnaChnlAcqMode
    {
        Normal,
        Peak,
        Average,
    }

    public enum AnaChnlStorageMode
    {
        Short,
        Long,
    }

    /// <summary>
    /// The settings message the hardware layer acquires with.
    /// </summary>
    public class HdMessage
    {
        /// <summary>
        /// One entry per analog channel, CH1 first.
        /// </summary>
        public AnalogMessage[] Analog { get; set; }

        public TimebaseMessage Timebase { get; set; }
    }

    public class AnalogMessage
    {
        public bool Active { get; set; }
    }

    public class TimebaseMessage
    {
        /// <summary>
        /// An AnaChnlTimebaseIndex value.
        /// </summary>
        public int TmbScaleIndex { get; set; }

        /// <summary>
        /// Seconds per division.
        /// </summary>
        public double TmbScale { get; set; }

        /// <summary>
        /// Seconds the trigger moves from the screen's centre.
        /// </summary>
        public double TmbPosition { get; set; }

        public AnaChnlAcqMode AcqMode { get; set; }

        public AnaChnlStorageMode AcqLength { get; set; }
    }
}
