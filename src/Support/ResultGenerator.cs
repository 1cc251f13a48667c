using System;

using Brimerel.MIP.Reader.Simulator.Interfaces;


namespace Brimerel.MIP.Reader.Simulator.Support {

	/// <summary>
	/// Generates simulated measurement values within a specific range.
	/// </summary>
	public class ResultGenerator : IResultProvider {

		private readonly	Func<double, bool>		_saturationSelector;
		private readonly	ValueGenerator			_generator;


		/// <summary>
		/// rangeMin equal to rangeMax is allowed, and every generated value then equals that bound.
		/// </summary>
		public ResultGenerator (double rangeMin, double rangeMax, Func<double, bool> saturationSelector) {
			if (double.IsInfinity(rangeMin)  ||  double.IsNaN(rangeMin)) {
				throw new ArgumentOutOfRangeException("rangeMin");
			}
			if (double.IsInfinity(rangeMax)  ||  double.IsNaN(rangeMax)) {
				throw new ArgumentOutOfRangeException("rangeMax");
			}
			if (rangeMin > rangeMax) {
				throw new ArgumentException();
			}

			RangeMin				= rangeMin;
			RangeMax				= rangeMax;
			// A null selector means no result is ever reported as saturated.
			_saturationSelector	= saturationSelector;

			_generator		= new ValueGenerator(rangeMin, rangeMax);
		}


        /// <summary>
        /// Gets the value generator minimum value.
        /// </summary>
        /// <value>
        /// The value generator minimum value.
        /// </value>
        public double RangeMin {
            get;
            private set;
        }


        /// <summary>
        /// Gets the value generator maximum value.
        /// </summary>
        /// <value>
        /// The value generator maximum value.
        /// </value>
        public double RangeMax {
            get;
            private set;
        }


        /// <summary>
        /// Generates a measurement result.
        /// </summary>
        /// <returns>
        /// The measurement result.
        /// </returns>
        public MeasurementResult GetResult () {
            return GetMeasurementResult();
        }


        /// <summary>
		/// Resets the measurement result generator.
		/// </summary>
		public void Reset () {
			// Reset reseeds the generator from the clock, so the sequence after a reset is not a
			// repeat of the earlier one.
			_generator.Reset();
		}


		/// <summary>
		/// The saturation decision is made on the same value that is returned, so an override of
		/// GenerateValue is still checked by the selector.
		/// </summary>
		protected virtual MeasurementResult GetMeasurementResult () {
			double value		= GenerateValue();
			bool saturated		= IsSaturated(value);
			return new MeasurementResult(value, saturated);
		}


		protected virtual double GenerateValue () {
			return _generator.GetValue();
		}


		/// <summary>
		/// Generates a random value between zero and one.
		/// </summary>
		/// <returns>
		/// A random value between zero and one.
		/// </returns>
		protected double GenerateRandomSeedValue () {
			return _generator.GetValueZeroToOne();
		}


		protected bool IsSaturated (double value) {
			if (_saturationSelector != null) {
				return _saturationSelector(value);
			}

			return false;
		}
	}
}
