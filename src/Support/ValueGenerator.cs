using System;

using Brimerel.MIP.Reader.Simulator.Interfaces;


namespace Brimerel.MIP.Reader.Simulator.Support {

	/// <summary>
	/// Generates simulated measurement values within a specific range.
	/// </summary>
	public class ValueGenerator : ValueGeneratorBase, IValueProvider<double> {

		public ValueGenerator (double rangeMin, double rangeMax) {
			if (double.IsInfinity(rangeMin)  ||  double.IsNaN(rangeMin)) {
				throw new ArgumentOutOfRangeException("rangeMin");
			}
			if (double.IsInfinity(rangeMax)  ||  double.IsNaN(rangeMax)) {
				throw new ArgumentOutOfRangeException("rangeMax");
			}
			if (rangeMin > rangeMax) {
				throw new ArgumentException();
			}

			RangeMin			= rangeMin;
			RangeMax			= rangeMax;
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


		public double GetValue () {
			return GenerateValue();
		}


		/// <summary>
		/// Resets the measurement result generator.
		/// </summary>
		public void Reset () {
			ResetGenerator();
		}


		/// <summary>
		/// Scales an input value to the specified range.
		/// </summary>
		/// <param name="value">
		/// The input value.
		/// </param>
		/// <param name="rangeMin">
		/// The output range minimum value.
		/// </param>
		/// <param name="rangeMax">
		/// The output range maximum value.
		/// </param>
		/// <returns>
		/// The scale value.
		/// </returns>
		protected static double ScaleToRange (double value, double rangeMin, double rangeMax) {
			// For example, value 0.25 in the range 10..30 gives 10 + 20*0.25 = 15. Results are
			// clamped so rounding never leaves the range.
			double rangeDelta	= rangeMax - rangeMin;
			double output		= rangeMin + (rangeDelta * value);
			if (output <= rangeMin) {
				return rangeMin;
			}
			else if (output >= rangeMax) {
				return rangeMax;
			}

			return output;
		}


		private double GenerateValue() {
			return ScaleToRange(GenerateRandomValue(), RangeMin, RangeMax);
		}
	}
}
