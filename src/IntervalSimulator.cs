using System;
using System.Threading;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// Services the device repeatedly, sleeping ServiceInterval milliseconds between calls, instead
    /// of draining it in a tight loop.
    /// </summary>
    public abstract class IntervalSimulator : SimulatorBase
    {
        /// <summary>
        /// Milliseconds between Execute calls; zero is allowed and only yields the thread.
        /// </summary>
        private int _serviceInterval = 10; // ms

        protected IntervalSimulator()
        {
            // NOP
        }

        public int ServiceInterval
        {
            get
            {
                return _serviceInterval;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }

                _serviceInterval = value;
            }
        }

        /// <summary>
        /// Loops until Execute returns false or throws, or cancellation is requested; a false result
        /// ends servicing with a normal shutdown.
        /// </summary>
        protected override bool ServiceDevice(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            while (true)
            {
                // Step 0: Service the device
                cancellationToken.ThrowIfCancellationRequested();

                // Exceptions, cancellation included, propagate to the service thread, which tells a
                // stop from a device error.
                if (!device.Execute(cancellationToken))
                {
                    break;
                }

                // Step 1: Suspend
                cancellationToken.ThrowIfCancellationRequested();

                // Cancellation during the sleep is only seen on the next pass, so stopping can lag
                // by up to one interval.
                Thread.Sleep(ServiceInterval);
            }

            return true;
        }
    }
}
