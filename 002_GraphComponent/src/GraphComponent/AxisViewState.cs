using Libraries.Signals;

namespace GraphComponent
{
    /// <summary>
    /// The structure to store view state of an axis. Used to enable undo action in zooming and scrolling.
    /// </summary>
    public struct AxisViewState
    {
        /// <summary>
        /// The owner of this view state
        /// </summary>
        public readonly Axis Axis;

        public readonly double MinValue, MaxValue;

        /// <summary>
        /// Half of double.MaxValue, so the span between two valid values stays finite.
        /// </summary>
        private static readonly RangeD _valid = new RangeD(-double.MaxValue/2, double.MaxValue/2);

        /// <summary>Create a new state of the specified axis</summary>
        /// <param name="axis">The axis</param>
        public AxisViewState(Axis axis)
        {
            Axis = axis;
            //
            MaxValue = axis.ScreenToValue(axis.Bound);
            MinValue = axis.ScreenToValue(axis.Length - axis.Bound);
        }

        /// <summary>
        /// A view state isn't valid if infinite view range was detected. The method is used when:
        /// 1. The view changes throug a draging and scrolling;
        /// 2. An undo facility is applied.
        /// </summary>
        public bool Valid
        {
            get { return Axis != null && !Axis.Disposed && _IsValid(MaxValue) && _IsValid(MinValue); }
        }
        private static bool _IsValid(double value)
        {
            return _valid.Contains(value);
        }

        /// <summary>
        /// Change the axis view with state stored in the object
        /// </summary>
        public void Restore()
        {
            // Check Valid first. A default instance has a null Axis, and this throws
            // NullReferenceException.
            Axis.ViewState = this;
        }
    }
}
