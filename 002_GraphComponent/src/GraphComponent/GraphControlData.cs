namespace GraphComponent {
	using System;
	using System.Collections.Generic;

	using Signal;


	/// <summary>
	///	The data of graph sample (point), containing both average value and Min-Max values.
	/// </summary>
	public struct GraphSample {

		/// <summary>
		///	Screen horizontal (X) position index.
		/// </summary>
		public int ScreenPosX;

		/// <summary>
		///	Sample's minimal point in unit values.
		/// </summary>
		public PointD MinPoint;

		/// <summary>
		///	Sample's maximal point in unit values.
		/// </summary>
		public PointD MaxPoint;

		/// <summary>
		///	Construct a sample.
		/// </summary>
		/// <param name="screenPosX">Screen horizontal (X) position index.</param>
		/// <param name="minPoint">Sample's minimal point in unit values.</param>
		/// <param name="maxPoint">Sample's maximal point in unit values.</param>
		public GraphSample(int screenPosX, PointD minPoint, PointD maxPoint) {
			this.ScreenPosX = screenPosX;
			this.MinPoint = minPoint;
			this.MaxPoint = maxPoint;
		}

		/// <summary>
		///	Construct a sample.
		/// </summary>
		/// <param name="screenPosX">Screen horizontal (X) position index.</param>
		/// <param name="point">Sample's point in unit values.</param>		
		public GraphSample(int screenPosX, PointD point) : this(screenPosX, point, point) { }

		/// <summary>
		///	Create discontinuity sample.
		/// </summary>
		/// <param name="screenPosX">Screen horizontal (X) position index.</param>
		public static GraphSample Discontinuity(int screenPosX) {
			// Both min and max carry the discontinuity marker.
			return new GraphSample(screenPosX, PointD.Discontinuity);
		}

		/// <summary>
		///	Check if the sample has discontinuity point.
		/// </summary>
		public bool IsDiscontinuity {
			get {
				// Either point being a discontinuity marks the whole sample.
				if (PointD.IsDiscontinuity(MinPoint))
					return true;
				if (PointD.IsDiscontinuity(MaxPoint))
					return true;
				return false;
			}
		}

		/// <summary>
		///	Check if this is the range sample (have min not equal to max, and not discontinuity point).
		/// </summary>
		public bool IsRange {
			get {
				// Only Y is compared. Equal min and max Y means a single value rather than a
				// vertical span.
				return !IsDiscontinuity && MinPoint.Y != MaxPoint.Y;
			}
		}

		/// <summary>
		///	Get string representation for easier debugging.
		/// </summary>
		public override string ToString() {
			return string.Format("pix={0}: min{1} max{2}]", this.ScreenPosX, this.MinPoint, this.MaxPoint);
		}

		/// <summary>
		///	Transform sample's points (fast version - no checks).
		/// </summary>
		/// <param name="mult">Multiplier (!NOT negative!).</param>
		/// <param name="offs">Offset.</param>
		public void TransformYPos(float mult, float offs) {

			// Mutates this struct in place. Called on a copy, such as a List<T> element read
			// through its indexer, it changes only that copy. Zero passes both sign checks.
			if (mult < 0) {
				throw new ArgumentOutOfRangeException("mult", mult, "Positive value expected. Use TransformYNeg() instead.");
			}

			// Example: mult 2, offs 10 maps min 1 to 12 and max 3 to 16, keeping the order.
			MinPoint.Y = MinPoint.Y * mult + offs;
			MaxPoint.Y = MaxPoint.Y * mult + offs;
		}

		/// <summary>
		///	Multiply sample's points by given negative value (and swap minYpoint with maxYPoint).
		/// </summary>
		/// <param name="mult">Multiplier (!NOT positive!)</param>
		/// <param name="offs">Offset.</param>
		public void TransformYNeg(float mult, float offs) {

			if (mult > 0) {
				throw new ArgumentOutOfRangeException("mult", mult, "Negative value expected. Use TransformYPos() instead.");
			}

			// Swap min/max
			double x = MaxPoint.X, y = MaxPoint.Y;
			// A negative multiplier reverses the order, so the old max becomes the new min, X
			// included. Example: mult -2, offs 100, min 1, max 3 gives min 94 and max 98.
			MaxPoint.X = MinPoint.X;
			MaxPoint.Y = MinPoint.Y * mult + offs;
			MinPoint.X = x;
			MinPoint.Y = y * mult + offs;
		}
	}

	/// <summary>
	///	The data of graph sample (point), containing both average value and Min-Max values, 
	///	with flag - if more values can exist inside of one pixel (MultiPoint).
	/// </summary>
	public struct GraphSampleProb {

		/// <summary>
		///	Screen horizontal (X) position index.
		/// </summary>
		public int ScreenPosX;

		/// <summary>
		///	Sample's average value in unit values.
		/// </summary>
		public float Average;

		/// <summary>
		///	Sample's minimal point in unit values.
		/// </summary>
		public PointD MinPoint;

		/// <summary>
		///	Sample's maximal point in unit values.
		/// </summary>
		public PointD MaxPoint;

		/// <summary>
		///	Is this sample is combination of multiple samples?.
		/// </summary>
		public bool MultiPoint;

		/// <summary>
		///	Construct a sample.
		/// </summary>
		/// <param name="screenPosX">Screen horizontal (X) position index.</param>
		/// <param name="minPoint">Sample's minimal point in unit values.</param>
		/// <param name="maxPoint">Sample's maximal point in unit values.</param>
		/// <param name="average">Sample's average value in unit values.</param>
		/// <param name="multiPoint">Is this sample is combination of multiple samples?</param>
		public GraphSampleProb(int screenPosX, PointD minPoint, PointD maxPoint, float average, bool multiPoint) {
			this.ScreenPosX = screenPosX;
			this.MinPoint = minPoint;
			this.MaxPoint = maxPoint;
			this.Average = average;
			this.MultiPoint = multiPoint;
		}

		/// <summary>
		///	Construct a sample.
		/// </summary>
		/// <param name="screenPosX">Screen horizontal (X) position index.</param>
		/// <param name="point">Sample's point in unit values.</param>		
		public GraphSampleProb(int screenPosX, PointD point) : this(screenPosX, point, point, (float)point.Y, false) { }

		/// <summary>
		///	dataSample object constructor (change units & handle infinities).
		/// </summary>
		public GraphSampleProb(int screenPosX, double time, ref DataSampleFixProb sample, bool multiPoint) {
			// The given time becomes X of both points. The value min and max are taken unchanged.
			this.ScreenPosX = screenPosX;
			this.MinPoint = new PointD(time, sample.ValueMin);
			this.MaxPoint = new PointD(time, sample.ValueMax);
			this.Average = sample.ValueAverage;
			this.MultiPoint = multiPoint;
		}

		/// <summary>
		///	Create discontinuity sample.
		/// </summary>
		/// <param name="screenPosX">Screen horizontal (X) position index.</param>
		public static GraphSampleProb Discontinuity(int screenPosX) {
			// The NaN average is what IsDiscontinuity tests. The marker points alone would not
			// count.
			return new GraphSampleProb(screenPosX, PointD.Discontinuity, PointD.Discontinuity, float.NaN, false);
		}

		/// <summary>
		///	Check if the sample has discontinuity point.
		/// </summary>
		public bool IsDiscontinuity {
			get {
				// Unlike GraphSample, this is decided only by the average value through
				// Check.Valid. Min and max points are not inspected.
				return !Check.Valid(this.Average);
			}
		}

		/// <summary>
		///	Check if this is the range sample (have min not equal to max, and not discontinuity point).
		/// </summary>
		public bool IsRange {
			get {
				return !IsDiscontinuity && MinPoint.Y != MaxPoint.Y;
			}
		}

		/// <summary>
		///	Get string representation for easier debugging.
		/// </summary>
		public override string ToString() {
			return string.Format(
				"pix={0}: aver{1} min{2} max{3}]",
				this.ScreenPosX,
				this.Average,
				this.MinPoint,
				this.MaxPoint);
		}

		/// <summary>
		///	Transform sample's points (fast version - no checks).
		/// </summary>
		/// <param name="mult">Multiplier (!NOT negative!).</param>
		/// <param name="offs">Offset.</param>
		public void TransformYPos(float mult, float offs) {

			if (mult < 0) {
				throw new ArgumentOutOfRangeException("mult", mult, "Positive value expected. Use TransformYNeg() instead.");
			}

			// The average gets the same transform, so it keeps its place between min and max.
			Average = Average * mult + offs;
			MinPoint.Y = MinPoint.Y * mult + offs;
			MaxPoint.Y = MaxPoint.Y * mult + offs;
		}

		/// <summary>
		///	Multiply sample's points by given negative value (and swap minYpoint with maxYPoint).
		/// </summary>
		/// <param name="mult">Multiplier (!NOT positive!)</param>
		/// <param name="offs">Offset.</param>
		public void TransformYNeg(float mult, float offs) {

			if (mult > 0) {
				throw new ArgumentOutOfRangeException("mult", mult, "Negative value expected. Use TransformYPos() instead.");
			}

			// Swap min/max
			double x = MaxPoint.X, y = MaxPoint.Y;
			// Same swap as GraphSample.TransformYNeg: old max becomes new min so that min Y stays
			// at or below max Y.
			MaxPoint.X = MinPoint.X;
			MaxPoint.Y = MinPoint.Y * mult + offs;
			MinPoint.X = x;
			MinPoint.Y = y * mult + offs;

			// The average is a single value, so it is only transformed, not swapped.
			Average = Average * mult + offs;
		}
	}

	/// <summary>
	///	Graph control sample data comparer.
	/// </summary>
	class GraphSampleComparer : IComparer<GraphSample> {

		/// <summary>
		///	Simply compares screen position values (ScreenPosX) of two samples.
		/// </summary>
		public int Compare(GraphSample a, GraphSample b) {
			// Orders by pixel column only. Samples in the same column compare equal, and
			// List<T>.Sort is unstable, so their relative order after sorting is not defined.
			return a.ScreenPosX.CompareTo(b.ScreenPosX);
		}
	}
	/// <summary>
	///	Graph control sample data comparer.
	/// </summary>
	class GraphSampleProbComparer : IComparer<GraphSampleProb> {

		/// <summary>
		///	Simply compares screen position values (ScreenPosX) of two samples.
		/// </summary>
		public int Compare(GraphSampleProb a, GraphSampleProb b) {
			// Same column-only ordering as GraphSampleComparer, with the same caveat for equal
			// columns.
			return a.ScreenPosX.CompareTo(b.ScreenPosX);
		}
	}
}
