/*
 * Keeps an on/off flag for every measurement point in a grid of wells, where each well is split
 * into a fixed block of points. The flags live in one bool[,] whose size on each axis is the
 * number of wells times the points per well. The class converts between these flat array
 * coordinates and (well, point-in-well) coordinates. Public members check every index and then
 * call unchecked private helpers, so the helpers assume their inputs are in range.
 */
using System;


namespace Brimerel.MIP.Reader.Simulator.Support {

    /// <summary>
    /// Represents a list of measurement points within a well grid.
    /// </summary>
    public class MeasurementPointArray {

        /// <summary>
        /// Indexed [x, y]: dimension 0 spans WellCountX * WellPointCountX and dimension 1 spans
        /// WellCountY * WellPointCountY. All flags start false.
        /// </summary>
        private readonly bool[,] _measurementPoints;


        /// <summary>
        /// One point per well, so array coordinates equal well coordinates.
        /// </summary>
        public MeasurementPointArray (int wellsX, int wellsY)
            : this(wellsX, wellsY, 1, 1) {
        }


        /// <summary>
        /// Every count must be at least 1, so the array is never empty. For example, 3 x 2 wells
        /// with 4 x 4 points each gives a 12 x 8 array.
        /// </summary>
        public MeasurementPointArray (int wellsX, int wellsY, int wellPointsX, int wellPointsY) {
            if (wellsX < 1) {
                throw new ArgumentOutOfRangeException("wellsX");
            }
            if (wellsY < 1) {
                throw new ArgumentOutOfRangeException("wellsY");
            }

            if (wellPointsX < 1) {
                throw new ArgumentOutOfRangeException("wellPointsX");
            }
            if (wellPointsY < 1) {
                throw new ArgumentOutOfRangeException("wellPointsY");
            }

            WellCountX			= wellsX;
            WellCountY			= wellsY;
            WellPointCountX		= wellPointsX;
            WellPointCountY		= wellPointsY;
            _measurementPoints	= CreateMeasurementPointArray(wellsX, wellsY, wellPointsX, wellPointsY);
        }


        public int WellCountX {
            get;
            private set;
        }


        public int WellCountY {
            get;
            private set;
        }


        public int WellPointCountX {
            get;
            private set;
        }


        public int WellPointCountY {
            get;
            private set;
        }


        /// <summary>
        /// Read from the array itself rather than the stored counts; the value equals their
        /// product.
        /// </summary>
        public int MeasurementPointCountX {
            get { return _measurementPoints.GetLength(0); }
        }


        public int MeasurementPointCountY {
            get { return _measurementPoints.GetLength(1); }
        }


        /// <summary>
        /// Addresses the flat array directly; x and y are checked against the full array size.
        /// </summary>
        public bool this[int x, int y] {
            get {
                if (x < 0 || x >= MeasurementPointCountX) {
                    throw new ArgumentOutOfRangeException("x");
                }
                if (y < 0 || y >= MeasurementPointCountY) {
                    throw new ArgumentOutOfRangeException("y");
                }

                return GetArrayValue(x, y);
            }
            set {
                if (x < 0 || x >= MeasurementPointCountX) {
                    throw new ArgumentOutOfRangeException("x");
                }
                if (y < 0 || y >= MeasurementPointCountY) {
                    throw new ArgumentOutOfRangeException("y");
                }

                SetArrayValue(value, x, y);
            }
        }


        /// <summary>
        /// Each component is checked on its own, so pointX must lie inside its well and cannot
        /// reach a neighbouring well by overflowing.
        /// </summary>
        public bool this[int wellX, int wellY, int pointX, int pointY] {
            get {
                if (wellX < 0 || wellX >= WellCountX) {
                    throw new ArgumentOutOfRangeException("wellX");
                }
                if (wellY < 0 || wellY >= WellCountY) {
                    throw new ArgumentOutOfRangeException("wellY");
                }

                if (pointX < 0 || pointX >= WellPointCountX) {
                    throw new ArgumentOutOfRangeException("pointX");
                }
                if (pointY < 0 || pointY >= WellPointCountY) {
                    throw new ArgumentOutOfRangeException("pointY");
                }

                return GetMeasurementPointValue(wellX, wellY, pointX, pointY);
            }
            set {
                if (wellX < 0 || wellX >= WellCountX) {
                    throw new ArgumentOutOfRangeException("wellX");
                }
                if (wellY < 0 || wellY >= WellCountY) {
                    throw new ArgumentOutOfRangeException("wellY");
                }

                if (pointX < 0 || pointX >= WellPointCountX) {
                    throw new ArgumentOutOfRangeException("pointX");
                }
                if (pointY < 0 || pointY >= WellPointCountY) {
                    throw new ArgumentOutOfRangeException("pointY");
                }

                SetMeasurementPointValue(value, wellX, wellY, pointX, pointY);
            }
        }


        /// <summary>
        /// Sets the row at a fixed y, walking x. values may be shorter than the row, which leaves
        /// the remaining entries unchanged. It may also be longer, provided every extra entry is
        /// false; extra entries are ignored.
        /// </summary>
        public void SetRowValues (int y, bool[] values) {
            if (y < 0 || y >= MeasurementPointCountY) {
                throw new ArgumentOutOfRangeException("y");
            }

            if (values == null) {
                throw new ArgumentNullException("values");
            }

            // Throws ArgumentException when a true value lies beyond the row length.
            if (!ValidateValueArray(values, MeasurementPointCountX)) {
                throw new ArgumentException();
            }

            SetArrayRow(y, values);
        }


        /// <summary>
        /// Same rules as SetRowValues, with the array checked against the column height instead.
        /// </summary>
        public void SetColumnValues (int x, bool[] values) {
            if (x < 0 || x >= MeasurementPointCountX) {
                throw new ArgumentOutOfRangeException("x");
            }

            if (values == null) {
                throw new ArgumentNullException("values");
            }

            if (!ValidateValueArray(values, MeasurementPointCountY)) {
                throw new ArgumentException();
            }

            SetArrayColumn(x, values);
        }


        /// <summary>
        /// Overwrites every flag in the whole grid, not a single well.
        /// </summary>
        public void SetAll () {
            InitializeArray(_measurementPoints, true);
        }


        public void ClearAll () {
            InitializeArray(_measurementPoints, false);
        }


        /// <summary>
        /// Example with 4 points per well in x: well 2, point 1 gives x = 2 * 4 + 1 = 9.
        /// </summary>
        public void GetArrayPoint (int wellX, int wellY, int pointX, int pointY, out int x, out int y) {
            if (wellX < 0 || wellX >= WellCountX) {
                throw new ArgumentOutOfRangeException("wellX");
            }
            if (wellY < 0 || wellY >= WellCountY) {
                throw new ArgumentOutOfRangeException("wellY");
            }

            if (pointX < 0 || pointX >= WellPointCountX) {
                throw new ArgumentOutOfRangeException("pointX");
            }
            if (pointY < 0 || pointY >= WellPointCountY) {
                throw new ArgumentOutOfRangeException("pointY");
            }

            GetArrayCoordinates(wellX, wellY, pointX, pointY, out x, out y);
        }


        /// <summary>
        /// Inverse of GetArrayPoint: x = 9 with 4 points per well gives well 9 / 4 = 2 and point 9
        /// % 4 = 1.
        /// </summary>
        public void GetMeasurementPoint (int x, int y, out int wellX, out int wellY, out int pointX, out int pointY) {
            if (x < 0 || x >= MeasurementPointCountX) {
                throw new ArgumentOutOfRangeException("x");
            }
            if (y < 0 || y >= MeasurementPointCountY) {
                throw new ArgumentOutOfRangeException("y");
            }

            GetMeasurementPointCoordinates(x, y, out wellX, out wellY, out pointX, out pointY);
        }


        /// <summary>
        /// Bounds are inclusive; with 4 points per well, wellX = 1 gives xMin 4 and xMax 7.
        /// </summary>
        public void GetWellBounds (int wellX, int wellY, out int xMin, out int yMin, out int xMax, out int yMax) {
            if (wellX < 0 || wellX >= WellCountX) {
                throw new ArgumentOutOfRangeException("wellX");
            }
            if (wellY < 0 || wellY >= WellCountY) {
                throw new ArgumentOutOfRangeException("wellY");
            }

            GetArrayWellBounds(wellX, wellY, out xMin, out yMin, out xMax, out yMax);
        }


        /// <summary>
        /// True when any flag inside the well's inclusive bounds is set.
        /// </summary>
        public bool ContainsActiveMeasurementPoints (int wellX, int wellY) {
            if (wellX < 0 || wellX >= WellCountX) {
                throw new ArgumentOutOfRangeException("wellX");
            }
            if (wellY < 0 || wellY >= WellCountY) {
                throw new ArgumentOutOfRangeException("wellY");
            }

            return IsAnyMeasurementPointSet(wellX, wellY);
        }


        /// <summary>
        /// Only the position of the last true entry is checked, so the array's length itself does
        /// not matter. With maxCount 8 and a 10-element array, a last true at index 7 passes and a
        /// true at index 9 fails. An array with no true values gives -1 and passes.
        /// </summary>
        private static bool ValidateValueArray (bool[] values, int maxCount) {
            int index	= Array.LastIndexOf(values, true);
            if (index >= maxCount) {
                return false;
            }

            return true;
        }


        private static bool[,] CreateMeasurementPointArray (int wellsX, int wellsY, int wellPointsX, int wellPointsY) {
            int arrayLengthX	= GetArrayLength(wellsX, wellPointsX);
            int arrayLengthY	= GetArrayLength(wellsY, wellPointsY);
            return new bool[arrayLengthX, arrayLengthY];
        }


        /// <summary>
        /// Fills both dimensions completely with the one value.
        /// </summary>
        private static void InitializeArray (bool[,] array, bool value) {
            int arrayLength0	= array.GetLength(0);
            int arrayLength1	= array.GetLength(1);
            for (int index0 = 0; index0 < arrayLength0; index0++) {
                for (int index1 = 0; index1 < arrayLength1; index1++) {
                    array[index0, index1] = value;
                }
            }
        }


        private static int GetArrayLength (int wells, int pointsPerWell) {
            return wells * pointsPerWell;
        }


        /// <summary>
        /// Well index times block size plus the offset inside the block. Callers must keep
        /// wellPointIndex below pointsPerWell, or the result lands in the next well.
        /// </summary>
        private static int ConvertToArrayIndex (int wellIndex, int wellPointIndex, int pointsPerWell) {
            return (wellIndex * pointsPerWell) + wellPointIndex;
        }


        /// <summary>
        /// pointsPerWell is at least 1 because of the constructor checks, so the division never
        /// divides by zero.
        /// </summary>
        private static void ConvertToMeasurementPoint (int arrayIndex, int pointsPerWell, out int wellIndex, out int wellPointIndex) {
            wellIndex		= arrayIndex / pointsPerWell;
            wellPointIndex	= arrayIndex % pointsPerWell;
        }


        /// <summary>
        /// Clamps to the column height; any values beyond it were already checked to be false.
        /// </summary>
        private void SetArrayColumn (int index, bool[] values) {
            int count	= Math.Min(values.Length, MeasurementPointCountY);
            for (int i = 0; i < count; i++) {
                SetArrayValue(values[i], index, i);
            }
        }


        private void SetArrayRow (int index, bool[] values) {
            int count	= Math.Min(values.Length, MeasurementPointCountX);
            for (int i = 0; i < count; i++) {
                SetArrayValue(values[i], i, index);
            }
        }


        private bool GetMeasurementPointValue (int wellX, int wellY, int pointX, int pointY) {
            int x, y;
            GetArrayCoordinates(wellX, wellY, pointX, pointY, out x, out y);
            return GetArrayValue(x, y);
        }


        private void SetMeasurementPointValue (bool value, int wellX, int wellY, int pointX, int pointY) {
            int x, y;
            GetArrayCoordinates(wellX, wellY, pointX, pointY, out x, out y);
            SetArrayValue(value, x, y);
        }


        private bool GetArrayValue (int x, int y) {
            return _measurementPoints[x, y];
        }


        private void SetArrayValue (bool value, int x, int y) {
            _measurementPoints[x, y] = value;
        }


        private void GetArrayCoordinates (int wellX, int wellY, int pointX, int pointY, out int x, out int y) {
            x	= ConvertToArrayIndex(wellX, pointX, WellPointCountX);
            y	= ConvertToArrayIndex(wellY, pointY, WellPointCountY);
        }


        private void GetMeasurementPointCoordinates (int x, int y, out int wellX, out int wellY, out int pointX, out int pointY) {
            ConvertToMeasurementPoint(x, WellPointCountX, out wellX, out pointX);
            ConvertToMeasurementPoint(y, WellPointCountY, out wellY, out pointY);
        }


        /// <summary>
        /// Uses point (0, 0) and the last point of the well to get opposite corners of its block.
        /// </summary>
        private void GetArrayWellBounds (int wellX, int wellY, out int xMin, out int yMin, out int xMax, out int yMax) {
            int maxPointX	= WellPointCountX - 1;
            int maxPointY	= WellPointCountY - 1;
            GetArrayCoordinates(wellX, wellY, 0, 0, out xMin, out yMin);
            GetArrayCoordinates(wellX, wellY, maxPointX, maxPointY, out xMax, out yMax);
        }


        /// <summary>
        /// Both bounds are inclusive; returns on the first set flag found.
        /// </summary>
        private bool IsAnyArrayValueSet (int xMin, int yMin, int xMax, int yMax) {
            for (int x = xMin; x <= xMax; x++) {
                for (int y = yMin; y <= yMax; y++) {
                    if (GetArrayValue(x, y)) {
                        return true;
                    }
                }
            }

            return false;
        }


        private bool IsAnyMeasurementPointSet (int wellX, int wellY) {
            int xMin, yMin, xMax, yMax;
            GetArrayWellBounds(wellX, wellY, out xMin, out yMin, out xMax, out yMax);
            return IsAnyArrayValueSet(xMin, yMin, xMax, yMax);
        }
    }
}
