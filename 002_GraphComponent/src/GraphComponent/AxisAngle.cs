/*
 * Angle-valued axis: a degree/radian switch picks the units text from two shared localized
 * sentences, CorrectStep replaces the generic step rule with angle steps (15, 30, 45, 90, 180 and
 * multiples of 180), and UpdateScale builds the tick list from that step. Serialization appends a
 * version number and the switch after the base data, and reading follows the same order.
 */
using System;
using System.IO;
using Libraries.Globalization;
using Libraries.Serialization;

namespace GraphComponent
{
	/// <summary>
	/// Axis with the measure units are converted to angle (degree or radian)
	/// </summary>
	public class AxisAngle : Axis
	{
		/// <summary>
		/// Setting it through ShowRadians also refreshes Units; writing the field directly, as
		/// DeserializeProperties does, leaves Units unchanged.
		/// </summary>
		private bool _showRadians;

		/// <summary>
		/// Shared by all instances and created once in _InitializeLocalizations; ShowRadians and
		/// _UpdateResources dereference them.
		/// </summary>
		private static LocalizSentence localiz_AngleDegree;
		private static LocalizSentence localiz_AngleRadian;

		private const int Version = 1;
        private static readonly int TypeID = "GraphComponent.Graph.Axes.AxisAngle".GetHashCode();

	    /// <summary>
	    /// Create a new axis
	    /// </summary>
        public AxisAngle(bool vertical) : base(vertical)
		{
			_InitializeLocalizations();
			Units = "°";
		}

	    public AxisAngle(AxisAngle template, bool cloneGraphs) : base(template, cloneGraphs)
	    {
	        ShowRadians = template._showRadians;
	    }

	    public override object Clone(bool cloneGraphs)
	    {
	        return new AxisAngle(this, cloneGraphs);
	    }

        /// <summary>
		/// If true then use the radian units, degree otherwise
		/// </summary>
		public bool ShowRadians
		{
			get { return _showRadians; }
			set
			{
				_showRadians = value;
				Units = (_showRadians ? localiz_AngleRadian : localiz_AngleDegree).GetTranslation();
			}
		}

        /// <summary>
        /// See <see cref="Axis.CorrectStep"/>
        /// </summary>
        public new static double CorrectStep(double step, out int subSteps)
        {
            // A zero step falls back to a major step of 90 split into 6 sub steps of 15.
            if (step == 0)
            {
                subSteps = 6;
                return 90;
            }
            // Get sign of step and its absolute value
            bool isNeg = step < 0;
            if (step < 0)
                step = -step;
            //
            if (step < 10)
            {
                step = Axis.CorrectStep(step, out subSteps);
            }
            else if (step < 15)
            {
                subSteps = 5;
                step = 15.0;
            }
            else if (step < 30)
            {
                subSteps = 6;
                step = 30.0;
            }
            else if (step < 45)
            {
                subSteps = 9;
                step = 45.0;
            }
            else if (step < 90)
            {
                subSteps = 9;
                step = 90.0;
            }
            else if (step < 180)
            {
                subSteps = 6;
                step = 180.0;
            }
            else
            {
                // From 180 up the step is corrected in units of 180 by the base rule and scaled
                // back; e.g. 400 is corrected as 2.22 and the result multiplied by 180.
                step = Axis.CorrectStep(step / 180, out subSteps) * 180;
            }
            //
            if (isNeg)
                step = -step;
            //
            return step;
        }

        /// <summary>
        /// See <see cref="Axis.UpdateScale"/>
        /// </summary>
        public override void UpdateScale()
		{
			// Rebuilds only after a change marked the axis modified; the flag is cleared first so
			// later changes can set it again.
			if (_modified == false)
				return;
			_modified = false;
			//
			// Create axis scale
			_scaleTicks.Clear();
			int subSteps = 0;
			//
			_gridStep = Math.Abs(50 / Zoom);
			// 50 / Zoom is the raw spacing, then snapped to an angle step; e.g. Zoom 2 gives 25,
			// corrected to 30 with 6 sub steps.
			_gridStep = CorrectStep(_gridStep, out subSteps);
			double limMin = MinValue - ScaleOffset;
			double limMax = MaxValue - ScaleOffset;
			// The first tick is the largest step multiple not above limMin; e.g. limMin -40,
			// limMax 100 and step 30 give count 6 and ticks -60 to 90, each followed by its sub
			// ticks.
			double value = Math.Floor(limMin / _gridStep) * _gridStep;
			int count = (int)Math.Ceiling((limMax - limMin) / _gridStep) + 1;
			for (int i = 0; i < count; ++i)
			{
				// Add main ticks and labels
				ScaleTick tick1 = new ScaleTick();
				tick1.Value = value;
				tick1.Position = ValueToScreen(value + ScaleOffset);
				tick1.Size = ScaleTickSize;
				tick1.Text = FormatValue(value);
				tick1.IsMajor = true;
				tick1.IsGrid = true;
                // Only a value within one sub step of 0 is flagged as zero.
                tick1.IsZero = Math.Abs(tick1.Value) < _gridStep/subSteps;
				_scaleTicks.Add(tick1);
				// Add sub ticks
				if (subSteps > 1)
				{
					var valueCurrent = tick1.Value;
					var valueCurrentInc = _gridStep / subSteps;
					for (int j = 1; j < subSteps; ++j)
					{
						valueCurrent += valueCurrentInc;
						ScaleTick tick2 = new ScaleTick();
						tick2.Value = valueCurrent;
						tick2.Position = ValueToScreen(valueCurrent + ScaleOffset);
						tick2.Size = ScaleSubTickSize;
						if (j * 2 == subSteps)
							tick2.Size += 2; // Make half-scale tick size greater
						tick2.Text = "";
						_scaleTicks.Add(tick2);
					}
				}
				// Calculate next value
				value += _gridStep;
			}
		}

		/// <summary>
		/// See <see cref="Axis.FormatValue"/>
		/// </summary>
		public override string FormatValue(double axisValue, double precision)
		{
			// With radians shown the value is divided by 180 before the base formatting is
			// applied.
			if (_showRadians)
				axisValue /= 180;
			return base.FormatValue(axisValue, precision);
		}

	    /// <summary>
	    /// Set translations
	    /// </summary>
	    private static void _InitializeLocalizations()
	    {
            // Locking the shared localization manager lets concurrent constructors create the
            // sentences once; later calls return at the first check.
            lock (LocalizationMan.Inst)
            {
                if (localiz_AngleDegree != null)
                return;
                //
                if (localiz_AngleDegree == null)
                    localiz_AngleDegree = new LocalizSentence(
                        "en", "°",
                        "ru", "°",
                        "de", "°");
                if (localiz_AngleRadian == null)
                    localiz_AngleRadian = new LocalizSentence(
                        "en", "¶",
                        "ru", "¶",
                        "de", "¶");
            }
        }

		/// <summary>
		/// See <see cref="Axis._UpdateResources"/>
		/// </summary>
		protected override void _UpdateResources()
		{
			base._UpdateResources();
			_InitializeLocalizations();
			Units = (_showRadians ? localiz_AngleRadian : localiz_AngleDegree).GetTranslation();
		}

		// ** Serialization **

		protected AxisAngle() {}	// For serialization
		public override int GetVersion() { return Version; }
		public override int GetTypeId() { return TypeID; }
		/// <summary>
		/// Must add up exactly what SerializeProperties writes: base data, the version int and the
		/// flag.
		/// </summary>
		public override int GetSize()
		{
			//	
			return base.GetSize() + 
				Serializer.GetSize(Version) +
				Serializer.GetSize(_showRadians);
		}
		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			((BinaryWriter)s).Write(Version);
			//
			((BinaryWriter)s).Write(_showRadians);
		}
		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// A stream older than version 1 carries no flag, so _showRadians keeps its value.
			if(((BinaryReader)s).ReadInt32() >= 1)
			{
				_showRadians = ((BinaryReader)s).ReadBoolean();
			}
		}
	}
}
