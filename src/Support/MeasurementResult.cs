namespace Brimerel.MIP.Reader.Simulator.Support {

    /// <summary>
    /// Represents the result of a simulated measurement.
    /// </summary>
    public class MeasurementResult {

        /// <summary>
        /// An <see cref="MeasurementResult"/> instance which represents "No value".
        /// </summary>
        public static readonly MeasurementResult Zero	= new MeasurementResult(0, false);


        /// <summary>
        /// The value is stored even when saturated is true, so callers must check Saturated before
        /// they trust Value.
        /// </summary>
        public MeasurementResult (double value, bool saturated) {
            Value		= value;
            Saturated	= saturated;
        }


        /// <summary>
        /// Gets the measurement value.
        /// </summary>
        public double Value {
            get;
            private set;
        }


        /// <summary>
        /// Gets a value indicating whether the measurement could not be completed due to saturation.
        /// </summary>
        /// <remarks>
        /// If this property returns <b>true</b>, the <see cref="Value"/> property may or may not be valid.
        /// </remarks>
        public bool Saturated {
            get;
            private set;
        }
    }
}
