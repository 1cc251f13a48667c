using System;


namespace Brimerel.MIP.Reader.Simulator.Support {

	/// <summary>
	/// Generates simulated measurement values.
	/// </summary>
	public abstract class ValueGeneratorBase {

		private	Random			_generator;


		protected ValueGeneratorBase () {
			_generator		= CreateRandom();
		}


		/// <summary>
		/// Generates a random value between zero and one.
		/// </summary>
		/// <returns>
		/// A random value between zero and one.
		/// </returns>
		public double GetValueZeroToOne () {
			return GenerateRandomValue();
		}


		/// <summary>
		/// The tick count is reduced modulo 2^31, which keeps it within int's non-negative range.
		/// Generators created in the same tick get the same seed.
		/// </summary>
		protected virtual int GetRandomSeed () {
			long maxValue	= 2147483648L;
			return (int) (DateTime.UtcNow.Ticks % maxValue);
		}


		/// <summary>
		/// Random.NextDouble returns a value in [0, 1), so 1 itself is never produced.
		/// </summary>
		protected double GenerateRandomValue () {
			return _generator.NextDouble();
		}


		protected void ResetGenerator () {
			_generator	= CreateRandom();
		}


		private Random CreateRandom() {
			return new Random(GetRandomSeed());
		}
	}
}
