using System;

using Libraries;
using Libraries.Serialization;

namespace GraphComponent
    {
    ////////////////////////////////////////////////////////////////
    //  Class AxisTimeTracker :
    //      scale tracking for data_collection.
    ////////////////////////////////////////////////////////////////

    /// <summary> Scale tracking algorithm for data collection graphs. </summary>
    /// <remarks> This scale tracking algorithm ensures correct tracking of associated <see cref="AxisTime"/>,
    /// when there is data collection graph is data viewer. </remarks>
    public class AxisTimeTracker : AxisTracker
        {
        #region Event processing

        /// <summary> Default constructor. </summary>
        /// <remarks> Create a new instance of <b>AxisTimeTracker</b> - scale tracking algorithm for <see cref="AxisTime"/>. </remarks>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        public AxisTimeTracker(Axis axis) : base(axis) { }

        /// <summary> Clone tracker. </summary>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        /// <param name="template"> Template for copy. </param>
        protected AxisTimeTracker(Axis axis, AxisTimeTracker template) : base(axis, template)
            {
            // Enabled and the last range are copied by the base constructor.
            _trackRange = template._trackRange;
            _loggerMode = template._loggerMode;
            }

        /// <summary> Clone this object. </summary>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        /// <returns> Returns copy of this object. </returns>
        public override AxisTracker Clone(Axis axis)
            {
            return new AxisTimeTracker(axis, this);
            }
        #endregion

        #region Subsystems

        /// <summary> Tracking interval for <see cref="LoggerMode"/>. </summary>
        protected double _trackRange;

        /// <summary> Tracking interval for <see cref="LoggerMode"/>. </summary>
        /// <remarks> This property determines is used in <see cref="GetTrackRange"/> method,
        /// if <see cref="LoggerMode"/> is setted.
        /// It set interval in value units (seconds) for tracking. Set zero to perform default tracking. </remarks>
        public double TrackRange
            {
            get { return _trackRange; }
            set
                {
                // Zero is allowed and means logger mode tracks the raw range without alignment.
                if (value < 0.0)
                    throw new ArgumentOutOfRangeException("value", value, "Non-negative value expected.");
                _trackRange = value;
                }
            }

        /// <summary> Enables or disables tracking for logger mode. </summary>
        /// <remarks> This method is used in <see cref="GetTrackRange"/> method,
        /// when is setted to true, algorithm returns more suitable range for logger.
        /// This range obtained from <see cref="TrackRange"/> and current range. </remarks>
        public bool LoggerMode
            {
            get { return _loggerMode; }
            set { _loggerMode = value; }
            }
        private bool _loggerMode = false;

        #endregion

        #region Processing

        /// <summary> Return range for tracking. </summary>
        /// <param name="valueRange"> New graph range. </param>
        /// <remarks> This method called from <see cref="AxisTracker.Track(RangeD)"/> method and return range for tracking according
        /// to logger mode and <see cref="TrackRange"/>. </remarks>
        public override RangeD GetTrackRange(RangeD valueRange)
            {
            // Outside logger mode the range is copied unchanged.
            if (!_loggerMode)
                return base.GetTrackRange(valueRange);
            // With no data or an invalid length, logger mode still returns the window
            // 0..TrackRange; with TrackRange zero that window is empty.
            if (valueRange == null || !Check.Valid(valueRange.Length))
                return new RangeD(0.0, _trackRange);
            // Zero means no alignment; this check also keeps the division below from dividing by
            // zero.
            if (_trackRange == 0.0)
                return valueRange.Clone();
            // Both ends snap outward to multiples of TrackRange. For example, with TrackRange 60,
            // data 75..130 gives 60..180.
            return new RangeD(
                Math.Floor(valueRange.Min / _trackRange) * _trackRange,
                Math.Ceiling(valueRange.Max / _trackRange) * _trackRange);
            }

        /// <summary> Process new range cover by associated graph. Update associated axis view and
        /// return tracking result. </summary>
        /// <param name="newRange"> New data region cover by graph of associated axis, or null if
        /// there is no graph or graph cover no data. </param>
        /// <returns> Returns result of tracking. </returns>
        public override AxisTracker.Result Track(RangeD newRange)
            {
            // This override uses newRange as given and does not call GetTrackRange itself.
            RangeD oldRange = _oldRange;
            _oldRange = newRange;
            if (!_enabled)
                return AxisTracker.Result.NoTrack;
            // Unlike the base, null or empty input keeps the current view on screen. _oldRange
            // still becomes null, so the next real range refits the view.
            if (newRange == null || newRange.IsEmpty)
                return AxisTracker.Result.NoTrack; // no any changes
            if (newRange.Equals(oldRange))
                return AxisTracker.Result.NoTrack; // no any changes
            int bound = _axis.Bound;
            int top = _axis.Length - _axis.Bound;
            int bound1 = (int)Math.Round(_axis.ValueToScreenSaturated(newRange.Min));
            // followMode is true when the new data spans fewer pixels at the current zoom than the
            // area between the margins. For example, with bound 10 and top 490 that area is 480
            // pixels.
            bool followMode = ((int)Math.Round(_axis.ValueToScreenSaturated(newRange.Max)) - bound1) < top - bound;
            // Uses the axis MinValue..MaxValue, not the margin-based range the base computes.
            RangeD visibleRange = new RangeD(_axis.MinValue, _axis.MaxValue);
            bool resetView = oldRange == null || oldRange.IsEmpty;
            bool controlLoggerMode = oldRange != null && visibleRange.Contains(oldRange);
            // The whole view is refitted in three cases: there is no usable previous range, the
            // data fits on screen, or the old data lay fully inside the view and the data is no
            // longer than TrackRange. A TrackRange of zero allows any length.
            bool followScrollPos = resetView || followMode
                || controlLoggerMode && (_trackRange == 0.0 || (newRange.Max - newRange.Min) <= _trackRange);
            // Otherwise an end is followed only if it moved outward and its old position was still
            // inside the visible range, so a view moved back into earlier data stays put.
            bool trackMin = followScrollPos || oldRange != null && oldRange.Min > newRange.Min && oldRange.Min >= visibleRange.Min;
            bool trackMax = followScrollPos || oldRange != null && oldRange.Max < newRange.Max && oldRange.Max <= visibleRange.Max;
            if (trackMin && trackMax)
                {
                _axis.SetView(newRange.Min, newRange.Max, bound, top);
                return AxisTracker.Result.TrackBoth;
                }
            if (trackMax)
                {
                // Only the maximum moved: scrolls by the pixel distance from the new maximum to
                // the top margin, keeping the zoom.
                _axis.ScrollView(_axis.ValueToScreen(newRange.Max) - top);
                return AxisTracker.Result.TrackMax;
                }
            if (trackMin)
                {
                // Only the minimum moved: scrolls so the new minimum lands on the lower margin,
                // keeping the zoom.
                _axis.ScrollView(_axis.ValueToScreen(newRange.Min) - bound);
                return AxisTracker.Result.TrackMin;
                }
            return AxisTracker.Result.NoTrack;
            }
        #endregion

        #region Serialization

        /// <summary> Empty constructor. </summary>
        /// <remarks> Use it for register serializable type. </remarks>
        protected AxisTimeTracker() { }

        /// <summary> Type identifier. </summary>
        private static readonly int TypeID = "GraphComponent.Axes.Trackers.AxisTimeTracker".GetHashCode();

        /// <summary> Serialization format version. </summary>
        private const int Version = 1;

        public override int GetVersion() { return Version; }
        public override int GetTypeId() { return TypeID; }
        public override int GetSize()
            {
            return base.GetSize() + Serializer.GetSize(Version) + Serializer.GetSize(_trackRange) + Serializer.GetSize(_loggerMode);
            }

        public override void SerializeProperties(Serializer s)
            {
            // Base fields come first, then this class's own version and fields.
            // DeserializeProperties reads them in the same order, so each level keeps its own
            // version.
            base.SerializeProperties(s);
            s.Write(Version);
            s.Write(_trackRange);
            s.Write(_loggerMode);
            }

        public override void DeserializeProperties(Deserializer s)
            {
            base.DeserializeProperties(s);
            int version = s.ReadInt32();
            if (version >= 1)
                {
                _trackRange = s.ReadDouble();
                _loggerMode = s.ReadBoolean();
                }
            }
        #endregion
        }
    }
