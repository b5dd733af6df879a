using Telmevia.Teltevex.Dso.Hardware.Driver;

namespace Telmevia.Teltevex.Dso.Hardware
{
    /// <summary>
    /// The product joins the acquisition board, the analog-channel acquirer and its long storage.
    /// </summary>
    public class Product_TorroTra_MSO7000X
    {
        public AcqBd AcqBd { get; } = new AcqBd();

        internal AnalogChannel_LongStorage LongStorage { get; } = new AnalogChannel_LongStorage();

        internal AbstractAcquirer_AnalogChannel Acquirer_AnalogChannel { get; }

        internal Product_TorroTra_MSO7000X(int analogWaveDMAByteCount)
        {
            Acquirer_AnalogChannel = new Acquirer_AnalogChannel_TorroTra_MSO7000X(analogWaveDMAByteCount, LongStorage);
        }
    }
}
