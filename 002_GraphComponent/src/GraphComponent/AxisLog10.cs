/*
 * Base-10 logarithmic axis layered on an inner linear Axis that works in log10 units: values go
 * through Math.Log10 before reaching _axis and Math.Pow(10, x) on the way back, and view changes
 * (SetView, ScrollView, ZoomView, Resize) are forwarded to _axis and then mirrored here. Values at
 * or below zero are clamped to a tenth of the precision first. UpdateScale puts a tick at each
 * power of ten and, for wide decades, adds recursive sub ticks from _CreateSubTicks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Libraries;
using Libraries.Serialization;

namespace GraphComponent
{
	/// <summary>
	/// Logarithmic axis (base 10)
	/// </summary>
	public class AxisLog10 : Axis
	{
		/// <summary>
		/// Owned by this axis: cloned, disposed and serialized together with it.
		/// </summary>
		private Axis _axis;

        /// <summary>
        /// Create the new logarithmic axis
        /// </summary>
	    public AxisLog10(bool vertical) : base(vertical)
	    {
	        Tracker = new AxisLog10Tracker(this);
	        _axis = new Axis(vertical);
	        _axis.MinZoom = 0.5;
            // Needs _axis to exist; _ResetView returns early while it is null.
            _ResetView();
	    }

		/// <summary>
		/// Always false because logarithmic axis by default doesn't contain 0
		/// </summary>
		public override bool HasZero
		{
			get { return false; }
		}

        /// <summary>
        /// Always false
        /// </summary>
        public override bool AllowDeltaMeasurement
		{
			get { return false; }
		}

        /// <summary>
        /// See <see cref="Axis.Precision"/>
        /// </summary>
		public override double Precision
		{
			set
			{
				if (value < 0 ||
					value > 1)
					return;
				//	
				_precision = Math.Max(value, PrecisionLimit);
				_precision = Math.Round(_precision, PrecisionLimitDecimals);
				//	
				if (_precision >= 1)
					_axis.Precision = 1;
				else if (_precision >= 0.1)
					_axis.Precision = -Math.Log10(0.9);
				else if (_precision >= 0.01)
					_axis.Precision = -Math.Log10(0.99);
				else if (_precision >= 0.001)
					_axis.Precision = -Math.Log10(0.999);
				else if (_precision >= 0.0001)
					_axis.Precision = -Math.Log10(0.9999);
				else if (_precision >= 0.00001)
					_axis.Precision = -Math.Log10(0.99999);
				else
					_axis.Precision = -Math.Log10(0.999999);
			}
		}

        public override object Clone(bool cloneGraphs)
        {
            return new AxisLog10(this, cloneGraphs);
        }

	    public AxisLog10(AxisLog10 template, bool cloneGraphs) : base(template, cloneGraphs)
	    {
	        _axis = (Axis) template._axis.Clone(false);
	    }

	    public override void Dispose()
		{
		    if (_axis != null)
		        _axis.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// See <see cref="Axis.FormatValueDelta"/>
		/// </summary>
		public override string FormatValueDelta(double valueMax, double valueMin, double precision)
		{
			// A span on a log axis is a ratio, so it is shown as a factor; e.g. 100 over 10
			// formats 10 with an x prefix.
			return "x" + FormatValue(valueMax / valueMin, precision);
		}

		/// <summary>
		/// See <see cref="Axis.Resize"/>
		/// </summary>
		public override bool Resize(int length, int bound)
		{
			bool res = _axis.Resize(length, bound);
			Length = _axis.Length;
			Bound = _axis.Bound;
			_modified = true;
			return res;
		}

        /// <summary>
        /// See <see cref="Axis.ValueToScreen"/>
        /// </summary>
        public override double ValueToScreen(double value)
		{
			// Math.Log10 gives -Infinity at 0 and NaN below it, hence the clamp.
			if (value < _precision / 10)
				value = _precision / 10; // To not crash with exception
			//	
			double value2 = Math.Log10(value);
			return _axis.ValueToScreen(value2);
		}

        /// <summary>
        /// See <see cref="Axis.ScreenToValue"/>
        /// </summary>
        public override double ScreenToValue(double pixel)
		{
			double value = _axis.ScreenToValue(pixel);
			return Math.Pow(10, value);
		}

        /// <summary>
        /// See <see cref="Axis.GetPixelWeight"/>
        /// </summary>
        public override double GetPixelWeight(double axisValue)
		{
			// To not crash with exception
			if (axisValue <= _precision / 10)
				return _precision / 10;
			//	
			double pixel = ValueToScreen(axisValue);
			return Math.Abs(ScreenToValue(pixel) - ScreenToValue(pixel + 1));
		}

		/// <summary>
		/// See <see cref="Axis.SetView"/>
		/// </summary>
		public override void SetView(double value1, double value2, int pixel1, int pixel2)
		{
			if (_axis == null)
				return;
			//
			if (value1 <= 0)
				value1 = _precision / 10; // This is minimal value where number has its exact value in float representation
			if (value2 <= 0)
				value2 = _precision / 10; // This is minimal value where number has its exact value in float representation
			double val1 = Math.Log10(value1);
			double val2 = Math.Log10(value2);
			_axis.SetView(val1, val2, pixel1, pixel2);
			_UpdateAxisViewRange();
		}

        /// <summary>
        /// See <see cref="Axis.ScrollView"/>
        /// </summary>
        public override void ScrollView(double pixels)
		{
			_axis.ScrollView(pixels);
			_UpdateAxisViewRange();
		}

        /// <summary>
        /// See <see cref="Axis.ZoomView"/>
        /// </summary>
        public override void ZoomView(double mult, double center)
		{
			_axis.ZoomView(mult, center);
			_UpdateAxisViewRange();
		}

		/// <summary>
		/// Reset the view to the default range around the precision
		/// </summary>
		protected override void _ResetView()
		{
			if (_axis == null)
				return;
			// Spans two decades around the precision; e.g. precision 0.01 shows 0.001 to 0.1
			// across the full length.
			SetView(_precision / 10, _precision * 10, 0, Length);
		}

		/// <summary>
		/// Finds the lowest exact power of 10 which less than the given value
		/// </summary>
		private static double _GetOctaveBase(double value)
		{
			// e.g. 250 gives 100 and 0.034 gives 0.01; an exact power such as 100 returns itself.
			return Math.Pow(10.0, Math.Floor(Math.Log10 (value)));
		}

        /// <summary>
        /// Adds ticks at start + step * sub for sub 1..stepsCnt and recurses one level finer when
        /// each step is wider than cellSize pixels. The decade call uses start = step = decade base
        /// and 8 steps, giving 2x..9x; deeper calls split each step into tenths.
        /// </summary>
        private List<ScaleTick> _CreateSubTicks(double minLim, double maxLim, double start, double step, int stepsCnt, int cellSize, int depthLevel)
	    {
	        var subTicks = new List<ScaleTick>(128);
            double _scaleOffsetNorm = ValueToScreenSaturated(start);
            // rouStepCount counts cellSize cells in the pixel length of the whole interval and
            // decides which sub ticks are full size and labeled.
            double limitSpan = Math.Abs(ValueToScreenSaturated(start + step * (stepsCnt + 1)) - _scaleOffsetNorm);
            int rouStepCount = (int)Math.Floor(limitSpan / cellSize);
            bool allowSubticks = limitSpan/(stepsCnt + 1) > cellSize;

            bool[] flags = new bool[stepsCnt + 1];
            if (depthLevel == 0)
            {
                // flags[sub] marks (sub+1) times the decade: 2 cells label only 3x, 3 to 5 label
                // 2x and 5x, 6 to 19 label 2x, 3x, 5x and 7x, and 20 or more label all.
                if (rouStepCount >= 2) // Step test: Notes 2,3,6,20,10...
                {
                    if (rouStepCount < 3)
                        flags[2] = true;
                    else if (rouStepCount < 6)
                        flags[1] = flags[4] = true;
                    else if (rouStepCount < 20)
                        flags[1] = flags[2] = flags[4] = flags[6] = true;
                    else
                        for (int i = 1; i < flags.Length; ++i)
                            flags[i] = true;
                }
            }
            else
            {
                // Finer levels: 2 to 4 cells label the middle tenth, 5 to 9 the even tenths, 10 or
                // more all; under 2 cells nothing is labeled.
                if (rouStepCount >= 2) // Step test: Notes 5,2,4,6,8...
                {
                    if (rouStepCount < 5)
                        flags[5] = true;
                    else if (rouStepCount < 10)
                        flags[2] = flags[4] = flags[6] = flags[8] = true;
                    else
                        for (int i = 1; i < flags.Length; ++i)
                            flags[i] = true;
                }
            }
            for (int sub = 0; sub <= stepsCnt; ++sub)
	        {
	            double value = start + step * sub;
                // Values past maxLim end this level; values below minLim are not added but still
                // recurse, since their finer ticks lie above them.
                if (value > maxLim)
                    break;

	            if(sub > 0 && value >= minLim)
                    subTicks.Add(new ScaleTick
                    {
                        Value = value,
                        Position = ValueToScreenSaturated(start + step * sub),
                        Size = flags [sub] ? ScaleTickSize : ScaleTickSize - 2,
                        Text = flags [sub] ? FormatValueByView(value) : null,
                        IsMajor = false,
                        IsGrid = true,
                    });

	            // Each deeper call spans a narrower interval, so recursion stops once steps are no
	            // wider than cellSize pixels.
	            if(allowSubticks)
                    subTicks.AddRange(_CreateSubTicks(minLim, maxLim, value, step / 10, 9, cellSize, depthLevel+1));
            }
            return subTicks;
        }

	    public override void UpdateScale()
		{
			if (_modified == false)
				return;
			_modified = false;
			//
			_scaleTicks.Clear();
			// Lowest decade drawn: the power of ten at or below precision/10, the floor that
			// ValueToScreen clamps to.
			double scaleOffset = _GetOctaveBase(_precision / 10);
			double limitMin = Math.Max(_minValue, scaleOffset);
			double limitMax = Math.Min(_maxValue, _weight[0]);
			// Determine grid step. Grid step must be a value of 10^^K
			double scaleOffsetNorm = _GetOctaveBase(limitMin);
			// Here _gridStep is a pixel count: the on-screen length of the first visible decade.
			_gridStep = Math.Abs(ValueToScreenSaturated(scaleOffsetNorm * 10) - ValueToScreen(scaleOffsetNorm));
            // Determine how many grid steps are displayed on the each octave
            int rouStepCount = (int)Math.Ceiling(50 / _gridStep);
            int posStep = 1;
		    while (posStep < rouStepCount)
		        posStep *= 2;
            //
            int exponent = (int)Math.Round(Math.Log10(scaleOffsetNorm));
		    for (double value = scaleOffsetNorm; value < limitMax; value *= 10)
			{
                // The tick at scaleOffset reports value 0 and text "0".
                if (value >= limitMin)
                    _scaleTicks.Add(new ScaleTick
                    {
                        Value = value == scaleOffset ? 0 : value,
                        Position = ValueToScreenSaturated(value),
                        Size = ScaleTickSize + 2,
                        Text = (posStep == 1 || exponent % posStep == 0) ? (value == scaleOffset ? "0" : FormatValueByView(value)) : null,
                        IsMajor = posStep == 1 || exponent % posStep == 0,
                        IsGrid = true
                    });
                // Sub ticks appear only when a decade is wider than 50 pixels.
                if (_gridStep > 50)
                    _scaleTicks.AddRange(_CreateSubTicks(limitMin, limitMax, value, value, 8, 50, 0));
			    ++exponent;
			}
		}

		// ** Serialization **

		private const int Version = 1;
		protected AxisLog10() {}
		private static readonly int TypeId = "GraphComponent.Graph.Axes.AxisLog10".GetHashCode();
		public override int GetVersion() { return Version; }
		public override int GetTypeId() { return TypeId; }
		public override int GetSize()
		{
			//	
			return base.GetSize() + 
				Serializer.GetSize(Version) +
				Serializer.GetSize(_axis);
		}
		/// <summary>
		/// Version, then the inner axis, after the base data; GetSize and DeserializeProperties
		/// follow this order.
		/// </summary>
		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			((BinaryWriter)s).Write(Version);
			//
			s.Write(_axis);
		}
		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// A version 0 stream has no inner axis, so _axis is left as is.
			if(((BinaryReader)s).ReadInt32() >= 1)
			{
				_axis = s.Read<Axis>();
			}
		}
	}
}
