// The start: a short console program that does the instrument platform's part and no more. It
// loads the Dummy simulator plug-in through ISimulator, sends each typed line to it as a command,
// prints every response, aborts on Ctrl+C and stops at the end of input.
namespace SimulatorHost
{
    #region Using Directives

    using System;
    using System.Globalization;
    using System.Threading;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.Simulator.Example;

    #endregion

    /// <summary>
    /// Console host for the Dummy simulator.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the simulator until standard input ends.
        /// </summary>
        /// <param name="args">Product ID and serial number, both optional.</param>
        public static void Main(string[] args)
        {
            short productId = args.Length > 0 ? short.Parse(args[0], CultureInfo.InvariantCulture) : (short)1;
            string serialNumber = args.Length > 1 ? args[1] : "SN1";

            var responded = new AutoResetEvent(false);
            ISimulator simulator = new DummySimulator();
            simulator.NewResponse += (sender, e) =>
            {
                Console.Write(e.Message);
                responded.Set();
            };
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                simulator.Abort();
            };

            simulator.Start(productId, serialNumber);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                simulator.SendCommand(line + "\r\n");
            }

            // The answers to the last lines arrive on the simulator's own thread: stop once it has
            // been quiet for a second.
            while (responded.WaitOne(1000))
            {
            }

            simulator.Stop();
            simulator.Dispose();
        }
    }
}
