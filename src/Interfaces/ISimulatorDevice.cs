namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    #region Using Directives

    using System;
    using System.Threading;

    #endregion

    /// <summary>
    /// Interface for a simulated device.
    /// </summary>
    public interface ISimulatorDevice : IDisposable
    {
        /// <summary>
        /// Gets or sets the serial number
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Gets the simulated device controller.
        /// </summary>
        ISimulatorDeviceControl Controller { get; }

        /// <summary>
        /// Event on new device response data
        /// </summary>
        event EventHandler NewOutputData;

        /// <summary>
        /// Start the simulated device
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the simulated device
        /// </summary>
        void Stop();

        /// <summary>
        /// Service the simulated device - generate output response when a command is available
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>True when more work is available</returns>
        bool Execute(CancellationToken cancellationToken);

        /// <summary>
        /// Read the device simulator serial data
        /// </summary>
        /// <returns>The data from the device simulator. Returns null if there is nothing to read.</returns>
        string ReadData();

        /// <summary>
        /// Write the command to the device simulator
        /// </summary>
        /// <param name="item">the item to write</param>
        void WriteData(string item);
    }
}
