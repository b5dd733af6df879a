/*
 * Runs one acquisition from the command line. It reads a JSON settings message and a raw sample
 * file, builds the product sized to the sample count, and sets up its analog acquirer in a fixed
 * order. It then turns the samples into one list of 16-bit values per channel and prints every
 * acquisition parameter, two flags and each channel's dots in hex. In short storage the samples
 * pass through the acquirer's DMA buffer and split; in long storage they pass through the
 * product's read-back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telmevia.Teltevex.Dso.ComModel;
using Telmevia.Teltevex.Dso.Hardware;
using Telmevia.Teltevex.Dso.Hardware.Driver;

namespace Telmevia.Teltevex.Dso
{
    internal static class Program
    {
        /// <summary>
        /// This acquires once with the settings file's message and prints the board's writes, the
        /// acquisition parameters and each channel's samples.
        /// </summary>
        internal static int Main(string[] args)
        {
            // A wrong argument count returns 1 before any file is opened.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project src -- <settings.json> <samples.bin>");
                return 1;
            }

            // Enums are read by name, so the settings can say "AcqMode": "Peak".
            Hd.CurrHdMessage = JsonSerializer.Deserialize<HdMessage>(File.ReadAllText(args[0]), new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
            // One byte per channel per dot, the four channels interleaved.
            var samples = File.ReadAllBytes(args[1]);
            var product = new Product_TorroTra_MSO7000X(samples.Length);
            Hd.currProduct = product;
            var acquirer = product.Acquirer_AnalogChannel;
            acquirer.Init();
            acquirer.CreateAcquireAttribute();
            acquirer.ConfigExtractProcessRoadParameters();

            // This is the pool list that SplitChannelData fills; long storage replaces it with the
            // read-back result.
            var channelData = acquirer.AcqedDataPool.AnalogChData.AllChannelData;
            if (acquirer.AcquingParameters.bIsLongStorageMode)
            {
                channelData = product.LongStorage.ReadBack(samples);
            }
            else
            {
                samples.CopyTo(acquirer.AcqedDataPool.AnalogChData.DMAData, 0);
                // Eight bytes give two dots per channel; the byte at index 5 goes to channel index
                // 1, dot 1, and prints as CH2's 0x0050.
                acquirer.SplitChannelData(samples.Length / ChannelIdExt.AnaChnlNum);
            }

            // Reflection lists every public property, so a property added to AcquingParameters is
            // printed with no change here.
            foreach (var property in typeof(AcquingParameters).GetProperties())
                Console.WriteLine($"{property.Name} = {property.GetValue(acquirer.AcquingParameters)}");
            Console.WriteLine($"AcqBdParallelRoadCount = {acquirer.AcqBdParallelRoadCount}");
            Console.WriteLine($"Afc = {Hd.CurrDebugVarints.bEnable_AcqBd_Afc}, Pfc = {Hd.CurrDebugVarints.bEnable_AcqBd_Pfc}");
            for (var i = 0; i < channelData.Count; i++)
                Console.WriteLine($"CH{i + 1}: {string.Join(" ", channelData[i].Select(x => $"0x{x:X4}"))}");
            return 0;
        }
    }
}
