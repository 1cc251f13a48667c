namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    using System.Collections.Generic;

    using Brimerel.MIP.Reader.Simulator.Support;

    /// <summary>
    /// Device controller interface implemented by a simulated device
    /// </summary>
    public interface ISimulatorDeviceControl
    {
        /// <summary>
        /// Set the active result provider if any (for scan commands)
        /// </summary>
        /// <param name="resultProvider">Result type and source</param>
        void SetResultProvider(IResultProvider resultProvider);

        /// <summary>
        /// Set pending error codes to be returned with the next command response. (regardless of command)
        /// Note that a return value of 0 is ignored by the base simulator device and processing continues (ex: for experimentation)
        /// This is to provide a way to override a processor return value with a specific warning or error without having to return
        /// the specific warning or error from the processor. (Only gets set in the command processing status codes when the command response is written)
        /// </summary>
        /// <param name="statusCodes">Status codes for next response or empty list to clear code</param>
        void SetPendingStatus(IEnumerable<int> statusCodes);

        /// <summary>
        /// Set error codes to be returned with the next command response. (if the command has not been aborted)
        /// Note that a return value of 0 is ignored by the base simulator device and processing continues (ex: for experimentation)
        /// This is to provide a way to override a processor return value with a specific warning or error without having to return
        /// the specific warning or error from the processor. (Only gets set in the command processing status codes when the command response is written)
        /// </summary>
        /// <param name="statusCodes">Status codes for next response or empty list to clear code</param>
        void SetNextCommandStatus(IEnumerable<int> statusCodes);
    }
}
