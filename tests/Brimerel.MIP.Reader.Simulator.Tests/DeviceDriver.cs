namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using Brimerel.MIP.Reader.Simulator.Interfaces;

    /// <summary>
    /// Drives a device as the simulators do: write input, service it, read its output.
    /// </summary>
    internal static class DeviceDriver
    {
        public static string Send(ISimulatorDevice device, string input)
        {
            device.WriteData(input);
            device.Execute(CancellationToken.None);
            return device.ReadData();
        }

        /// <summary>
        /// Services the device until its output holds the expected text or a generous timeout has
        /// passed; returns all output read.
        /// </summary>
        public static string PumpUntil(ISimulatorDevice device, string expected)
        {
            var output = string.Empty;
            var watch = Stopwatch.StartNew();

            while (!output.Contains(expected) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(10);
                device.Execute(CancellationToken.None);
                output += device.ReadData();
            }

            return output;
        }
    }
}
