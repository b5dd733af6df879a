// Stand-in for the acquisition board, a device that is not rebuilt here: it keeps every FPGA register write in order and prints it.
using System;
using System.Collections.Generic;

namespace Telmevia.Teltevex.Dso.Hardware
{
    public class AcqBd
    {
        public List<(AcqBdReg.W Reg, uint Value)> Writes { get; } = new List<(AcqBdReg.W Reg, uint Value)>();

        public void WriteToAllFpga(AcqBdReg.W reg, uint value)
        {
            Writes.Add((reg, value));
            Console.WriteLine($"write {reg} = 0x{value:X}");
        }
    }
}
