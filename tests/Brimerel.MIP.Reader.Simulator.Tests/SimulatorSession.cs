namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;
    using System.Text;
    using System.Threading;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.Simulator.Example;

    /// <summary>
    /// The Dummy simulator as the platform joins it: through ISimulator, collecting every response.
    /// </summary>
    internal sealed class SimulatorSession : IDisposable
    {
        private readonly StringBuilder _responses = new StringBuilder();

        public SimulatorSession(short productId, string serialNumber)
        {
            Simulator = new DummySimulator();
            Simulator.NewResponse += (sender, e) =>
            {
                lock (_responses)
                {
                    _responses.Append(e.Message);
                }
            };
            Simulator.Start(productId, serialNumber);
        }

        public ISimulator Simulator { get; }

        public string Responses
        {
            get
            {
                lock (_responses)
                {
                    return _responses.ToString();
                }
            }
        }

        /// <summary>
        /// Waits, with a generous timeout, until the responses contain the expected text.
        /// </summary>
        public string WaitFor(string expected)
        {
            SpinWait.SpinUntil(() => Responses.Contains(expected), TimeSpan.FromSeconds(30));
            return Responses;
        }

        public void Dispose()
        {
            Simulator.Stop();
            Simulator.Dispose();
        }
    }
}
