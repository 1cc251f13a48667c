namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    /// <summary>
    /// File to contain auto generated interface.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    public interface IValueProvider<out T>
    {
        /// <summary>
        /// (Deprecated)
        /// Returns a single result value.
        /// </summary>
        /// <returns>A single result value.</returns>
        T GetValue();

        /// <summary>
        /// Reset the value provider to the initial state.
        /// </summary>
        void Reset();
    }
}
