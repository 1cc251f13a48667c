/*
 * Plays back a fixed list of MeasurementResult values in order, wrapping to the start after the
 * last one. Results can be added one at a time or replaced all at once, and Reset rewinds playback
 * to the first entry. An empty list yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Brimerel.MIP.Reader.Simulator.Interfaces;


namespace Brimerel.MIP.Reader.Simulator.Support {

	/// <summary>
	/// Supplies preset simulated measurement results.
	/// </summary>
	public class ResultProvider : IResultProvider {

		/// <summary>
		/// Index of the next result to return. It can exceed the list size after the list shrinks
		/// and is corrected when read.
		/// </summary>
		private	int									_resultIndex;
		private readonly List<MeasurementResult>	_results	= new List<MeasurementResult>();


		public ResultProvider () {
		}


		/// <summary>
		/// Gets the number of preset measurement results.
		/// </summary>
		public int ResultCount {
			get { return _results.Count; }
		}


        public MeasurementResult GetResult () {
            return GetNextMeasurementResult();
        }


		public void Reset () {
			_resultIndex	= 0;
		}


		/// <summary>
		/// Appends without moving the playback position.
		/// </summary>
		public void AddResult (double value, bool saturated) {
            _results.Add(new MeasurementResult(value, saturated));
		}


		/// <summary>
		/// Replaces the list with unsaturated results and restarts playback from the first entry.
		/// </summary>
		public void SetResults (IEnumerable<double> values) {
			if (values == null) {
				throw new ArgumentNullException("values");
			}

			IEnumerable<MeasurementResult> resultCollection	= values.Select(CreateMeasurementResult);
			SetMeasurementResults(resultCollection);
			_resultIndex	= 0;
		}


		public void SetResults (IEnumerable<MeasurementResult> collection) {
			if (collection == null) {
				throw new ArgumentNullException("collection");
			}

			// Null entries are dropped, so GetResult never returns null while the list has
			// entries.
			IEnumerable<MeasurementResult> resultCollection	= collection.Where(IsNonNull);
			SetMeasurementResults(resultCollection);
			_resultIndex	= 0;
		}


        /// <summary>
        /// Leaves the playback index as it is; the wrap check in GetNextMeasurementResult copes
        /// with a later, shorter list.
        /// </summary>
        public void ClearResults () {
            _results.Clear();
        }


        private static MeasurementResult CreateMeasurementResult (double value) {
            return new MeasurementResult(value, false);
        }


        private static bool IsNonNull (object value) {
            if (value != null) {
                return true;
            }

            return false;
        }


        private void SetMeasurementResults (IEnumerable<MeasurementResult> collection) {
            _results.Clear();
            _results.AddRange(collection);
        }


        /// <summary>
        /// With three results the sequence is indices 0, 1, 2, 0, and so on. After index 2 the
        /// stored index becomes 3, which the next call resets to 0.
        /// </summary>
        private MeasurementResult GetNextMeasurementResult () {
			if (_results.Count > 0) {
				int index	= _resultIndex;
				if (index >= _results.Count) {
					index	= 0;
				}

				MeasurementResult result	= _results[index];
				index++;
				_resultIndex	= index;

				return result;
			}

			return null;
		}
	}
}
