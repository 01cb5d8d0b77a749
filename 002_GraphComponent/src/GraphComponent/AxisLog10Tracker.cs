using System;

using Libraries;
using Libraries.Serialization;

namespace GraphComponent
    {
    ////////////////////////////////////////////////////////////////
    //  Class AxisLog10Tracker :
    //      scale tracking for logarithmic axis.
    ////////////////////////////////////////////////////////////////

    /// <summary> Scale tracking algorithm for logarithmic axis. </summary>
    /// <remarks> This scale tracking algorithm ensures logarithmic grid is draw correctly
    /// for associated <see cref="AxisLog10"/>. This algorithm cuts off partially visible columns
    /// on axis ends, so associated axis range can differ from graph range to this cut value. </remarks>
    public class AxisLog10Tracker : AxisTracker
        {
        #region Event processing

        /// <summary> Default constructor. </summary>
        /// <remarks> Create a new instance of <b>AxisLog10Tracker</b> - scale tracking algorithm for
        /// logarithmic axis. </remarks>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        public AxisLog10Tracker(Axis axis) : base(axis) { }

        /// <summary> Clone tracker. </summary>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        /// <param name="template">   Template for copy. </param>
        protected AxisLog10Tracker(Axis axis, AxisLog10Tracker template) : base(axis, template) { }

        /// <summary> Clone this object. </summary>
        /// <param name="axis"> Axis instance tracker is putted into. </param>
        /// <returns> Returns copy of this tracker. </returns>
        public override AxisTracker Clone(Axis axis)
            {
            return new AxisLog10Tracker(axis, this);
            }
        #endregion

        #region Processing

        /// <summary> Return range for tracking. </summary>
        /// <param name="valueRange"> New graph range. </param>
        /// <remarks> This method called from <see cref="AxisTracker.Track"/> method and return
        /// range for tracking according specific behavior of logarithmic axis. </remarks>
        public override RangeD GetTrackRange(RangeD valueRange)
            {
            // Widens the range outward to whole decades so the logarithmic grid starts and ends on
            // a power of ten. For example, 3..450 becomes 1..1000, while 100 stays 100.
            if (valueRange == null)
                return null;
            RangeD trackRange = valueRange.Clone();
            // Each end is checked on its own; an end that fails Check.Valid is copied unchanged.
            if (Check.Valid(valueRange.Max))
                trackRange.Max = Math.Pow(10.0, Math.Ceiling(Math.Log10(trackRange.Max)));
            if (Check.Valid(valueRange.Min))
                trackRange.Min = Math.Pow(10.0, Math.Floor(Math.Log10(trackRange.Min)));
            return trackRange;
            }

        /// <summary> Process new range cover by associated graph. Update associated axis view and
        /// return tracking result. </summary>
        /// <param name="newRange"> New data region cover by graph of associated axis, or null if
        /// there is no graph or graph cover no data. </param>
        /// <returns> Returns result of tracking. </returns>
        public override AxisTracker.Result Track(RangeD newRange)
            {
            // Rounding happens before the base sees the range, so the base stores and compares
            // decade ranges. Growth that stays within the same decades returns NoTrack without
            // touching the view.
            return base.Track(GetTrackRange(newRange));
            }
        #endregion

        #region Serialization

        /// <summary> Empty constructor. </summary>
        /// <remarks> Use it for register serializable type. </remarks>
        protected AxisLog10Tracker() { }

        /// <summary> Type identifier. </summary>
        private static readonly int TypeID = "GraphComponent.Axes.Trackers.AxisLog10Tracker".GetHashCode();

        /// <summary> Serialization format version. </summary>
        private const int Version = 1;

        public override int GetVersion() { return Version; }
        public override int GetTypeId() { return TypeID; }
        public override int GetSize() { return base.GetSize() + Serializer.GetSize(Version); }

        public override void SerializeProperties(Serializer s)
            {
            // Adds no fields of its own; the stream holds the base fields only.
            base.SerializeProperties(s);
            }

        public override void DeserializeProperties(Deserializer s)
            {
            base.DeserializeProperties(s);
            }
        #endregion
        }
    }
