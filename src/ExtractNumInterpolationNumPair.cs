namespace Telmevia.Teltevex.Dso.MathExt
{
    /// <summary>
    /// The settings for one timebase: the extract count, the interpolation factor and the
    /// hardware and software FIFO lengths.
    /// </summary>
    public class ExtractNumInterpolationNumPair
    {
        public uint ExtractNum { get; }

        public uint InterpolationNum { get; }

        public uint HardwareFifoLen { get; }

        public uint SoftwareFifoLen { get; }

        public ExtractNumInterpolationNumPair(uint extractNum, uint interpolationNum, uint hardwareFifoLen, uint softwareFifoLen)
        {
            ExtractNum = extractNum;
            InterpolationNum = interpolationNum;
            HardwareFifoLen = hardwareFifoLen;
            SoftwareFifoLen = softwareFifoLen;
        }
    }
}
