using System;
using System.IO;

using Libraries;
using Libraries.Serialization;

namespace GraphComponent
    {

    ////////////////////////////////////////////////////////////////
    //  Class AxisTracker :
    //      scale tracking algorithm.
    ////////////////////////////////////////////////////////////////

    /// <summary> Scale tracking algorithm. </summary>
    /// <remarks> This class performs default scale tracking, when <see cref="Axis.Range"/> follows
    /// graph range. Tracker can be replaced with enhanced algorithm for some special application.
    /// For example, <see cref="AxisTimeTracker"/> provides algorithms for waveform and logger modes,
    /// <see cref="AxisLog10Tracker"/> ensures grid to be round on logarithmic axis. Size of <see cref="Axis"/>
    /// range should be always less than size of axis screen extent, so tracking fails on
    /// small ranges. To correct this, normally you need to override <see cref="GetTrackRange"/>. </remarks>
    public class AxisTracker : ISerializer
        {
        /// <summary> Result of scale tracking. </summary>
        [Flags]
        public enum Result
            {
            /// <summary> No tracking. </summary>
            NoTrack = 0,
            /// <summary> Tracked axis minimum. </summary>
            TrackMin = 1,
            /// <summary> Tracked axis maximum. </summary>
            TrackMax = 2,
            /// <summary> Tracked both minimum and maximum. </summary>
            TrackBoth = 3
            }

        #region Event processing

        /// <summary> Default constructor. </summary>
        /// <remarks> Create a new instance of <b>AxisTracker</b> - standard algorithm of AxisTime
        /// linear scale. </remarks>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        public AxisTracker(Axis axis)
            {
            // Initialize and Track read _axis without a null check, so they need an axis to be
            // set.
            _axis = axis;
            }

        /// <summary> Clone tracker. </summary>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        /// <param name="template">   Template for copy. </param>
        protected AxisTracker(Axis axis, AxisTracker template)
            {
            // Only Enabled and the last range are copied. The axis comes from the caller, so a
            // clone can serve a different axis.
            this._axis = axis;
            this._enabled = template._enabled;
            this._oldRange = template._oldRange;
            // RangeD is mutable (Min and Max are settable), so the last range is cloned rather
            // than shared between the two trackers.
            if (_oldRange != null)
                _oldRange = _oldRange.Clone();
            }

        /// <summary> Clone this object. </summary>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        /// <returns> Returns copy of this tracker. </returns>
        public virtual AxisTracker Clone(Axis axis)
            {
            return new AxisTracker(axis, this);
            }
        #endregion

        #region Initialization

        /// <summary> Axis for which tracker is intended. Can be null. </summary>
        protected Axis _axis;

        /// <summary> Axis for which tracker is intended. Can be null. </summary>
        public Axis Axis
            {
            get { return _axis; }
            }

        /// <summary> Enables or disables a tracker. </summary>
        protected bool _enabled = true;

        /// <summary> Enables or disables a tracker. </summary>
        /// <remarks> Use it to stop and continue tracking without disconnection from the tracking
        /// axis, when it is necessary. </remarks>
        public bool Enabled
            {
            get { return _enabled; }
            set { _enabled = value; }
            }

        /// <summary> Data region of the last processed variable. </summary>
        protected RangeD _oldRange;

        #endregion

        #region Processing

        /// <summary> Initialize tracker. </summary>
        /// <remarks> This method is useful to allow proper tracking on a defined range, you need
        /// call it before <see cref="Track"/> method. Without this initialization, tracking start
        /// point depends of last range processed by tracker. </remarks>
        public virtual void Initialize()
            {
            // Sets the reference range to the values now shown between the margins, Bound pixels
            // in from each end. For example, with Length 500 and Bound 10 that is the values at
            // pixels 10 and 490. The next Track compares against what is on screen.
            int bound = _axis.Bound;
            int top = _axis.Length - _axis.Bound;
            _oldRange = new RangeD(_axis.ScreenToValue(bound), _axis.ScreenToValue(top));
            }

        /// <summary> Process new range cover by associated graph. Update associated axis view and
        /// return tracking result. </summary>
        /// <param name="newRange"> New data region cover by graph of associated axis, or null if
        /// there is no graph or graph cover no data. </param>
        /// <returns> Returns result of tracking. </returns>
        public virtual Result Track(RangeD newRange)
            {
            // _oldRange is replaced before the Enabled check. A disabled tracker therefore still
            // records each range, and after re-enabling it compares against recent data rather
            // than a stale range.
            RangeD oldRange = _oldRange;
            _oldRange = newRange;
            if (!_enabled)
                return Result.NoTrack;
            int bound = _axis.Bound;
            int top = _axis.Length - _axis.Bound;
            if (newRange == null) // clear old view
                {
                // The view is cleared only when data disappears; repeated null input leaves the
                // axis alone.
                if (oldRange != null)
                    _axis.SetView(0.0, 0.0, bound, top);
                return Result.NoTrack;
                }
            if (newRange.Equals(oldRange))
                return Result.NoTrack; // no any changes
            // With no previous range, or an empty one on either side, there is nothing to scroll
            // from, so the view is fitted to the new range between the margins.
            if (oldRange == null || oldRange.IsEmpty || newRange.IsEmpty)
                {
                _axis.SetView(newRange.Min, newRange.Max, bound, top);
                return Result.TrackBoth;
                }
            RangeD visible = new RangeD(_axis.ScreenToValue(bound), _axis.ScreenToValue(top));
            // visible1 is one pixel wider on each side, so an old range that reached the screen
            // edge up to rounding still counts as shown. If the old data was not fully shown, the
            // view has been moved away from it and is left as it is.
            RangeD visible1 = new RangeD(_axis.ScreenToValue(bound - 1), _axis.ScreenToValue(top + 1));
            if (visible.Contains(newRange) || !visible1.Contains(oldRange))
                return Result.NoTrack; // no change at all
            // New data that covers the whole view, or lies entirely outside it, is fitted to the
            // full margins.
            if (newRange.Contains(visible) || newRange.Max < visible.Min || newRange.Min > visible.Max)
                {
                _axis.SetView(newRange.Min, newRange.Max, bound, top);
                return Result.TrackBoth;
                }
            // Each end of the new range is pinned to the pixel where it sits now, clamped to
            // bound..top, so the part already on screen stays in place. For example, with bound 10
            // and top 490, a Min at pixel -35.4 becomes 10 and a Max at 300.6 becomes 301.
            int bound1 = Math.Min(Math.Max((int)Math.Round(_axis.ValueToScreenSaturated(newRange.Min)), bound), top);
            int top1 = Math.Min(Math.Max((int)Math.Round(_axis.ValueToScreenSaturated(newRange.Max)), bound), top);
            _axis.SetView(newRange.Min, newRange.Max, bound1, top1);
            // Min is tested first; data past both ends was already handled above as TrackBoth.
            if (newRange.Min < visible.Min)
                return Result.TrackMin;
            if (newRange.Max > visible.Max)
                return Result.TrackMax;
            return Result.NoTrack;
            }

        /// <summary> Return range for tracking. </summary>
        /// <param name="valueRange"> New graph range. </param>
        /// <remarks> This method called from <see cref="Track"/> method and return range for tracking.
        /// By default returned range equals to <paramref name="valueRange"/>, but some applications rewrite it
        /// to make suitable ranges. For example, <see cref="AxisTimeTracker"/> returns logger range
        /// depending of track mode.  </remarks>
        public virtual RangeD GetTrackRange(RangeD valueRange)
            {
            // Returns a copy, so callers can adjust it without changing the graph's range; null
            // passes through and means no data.
            if (valueRange == null)
                return null;
            return (RangeD)valueRange.Clone();
            }
        #endregion

        #region Serialization

        /// <summary> Empty constructor. </summary>
        /// <remarks> Use it for register serializable type. </remarks>
        protected AxisTracker() { }

        /// <summary> Type identifier. </summary>
        private static readonly int TypeID = "GraphComponent.Axes.Trackers.AxisTracker".GetHashCode();

        /// <summary> Serialization format version. </summary>
        private const int Version = 1;

        public virtual int GetVersion() { return Version; }
        public virtual int GetTypeId() { return TypeID; }
        /// <summary>
        /// Must count exactly what SerializeProperties writes; _axis and _oldRange are runtime
        /// state and are not stored.
        /// </summary>
        public virtual int GetSize() { return Serializer.GetSize(Version) + Serializer.GetSize(_enabled); }

        public void Serialize(BinaryWriter binWriter)
            {
            Serializer.Serialize(this, binWriter);
            }

        /// <summary>
        /// Version comes first so DeserializeProperties can tell which fields follow; new fields go
        /// after _enabled.
        /// </summary>
        public virtual void SerializeProperties(Serializer s)
            {
            s.Write(Version);
            s.Write(_enabled);
            }

        public virtual void DeserializeProperties(Deserializer s)
            {
            int version = s.ReadInt32();
            // Fields are read only for the versions that wrote them; a later field needs its own
            // higher version check so older streams still load.
            if (version >= 1)
                {
                _enabled = s.ReadBoolean();
                }
            }
        #endregion
        }
    }
