namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    using Brimerel.MIP.Reader.Simulator.Support;

    /// <summary>
    /// Value provider interface for scan commands
    /// </summary>
    public interface IResultProvider
    {
        /// <summary>
        /// Returns a single result value.
        /// </summary>
        /// <returns>A single result value.</returns>
        MeasurementResult GetResult();

        /// <summary>
        /// Reset the value provider to the initial state.
        /// </summary>
        void Reset();
    }
}
