namespace Telmevia.Teltevex.Dso.Hardware.Calibration.Data.Base
{
    /// <summary>
    /// The acquisition boards an analog channel can be sampled on.
    /// </summary>
    public enum AcqBdNo
    {
        B3 = 3,
        B5 = 5,
    }

    /// <summary>
    /// This says which board, which ADC on it and which ADC input (1 based) sample one channel.
    /// </summary>
    public class ChannelBdAdcInputDefine
    {
        public AcqBdNo BdNo { get; set; }

        public int AdcIndex { get; set; }

        public int InputPort_AIs1 { get; set; }
    }
}
