using System;
using Libraries.Signals;

namespace GraphComponent
{
	/// <summary>
	/// Horizontal scroll bar used to scroll X-Axis.
	/// </summary>
	class XAxisScrollBar : System.Windows.Forms.HScrollBar
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public XAxisScrollBar()
            : base()
		{
            Scroll += OnScroll;
		}
		private GraphControlImpl _impl;
        /// <summary>
        /// Attach the bar to a graph. Second call of this function has no effect.
        /// </summary>
        public void AttachTo(GraphControlImpl impl)
		{
            // Null and repeated attachments are ignored.
            if (impl == null || _impl != null)
                return;
            _impl = impl;
            UpdateState();
		}
        /// <summary>
        /// Update position and size of the bar according to range of X axis and the scrolling state of the graph
        /// </summary>
        public void UpdateState()
        {
            RectD range = _impl.GetWorldViewRect();
            // Check if the infinity is set as bound
            Enabled = range != null;
            if (range == null)
                return;
            // Check if the control was already updated, because base.Scroll will set size to graph size.
            if (Width != _impl.GraphSize.Width)
                return;
            // Set params
            int bound = _impl.GraphBound.Width;
            double width = Width;
            // Scroll span is the data width plus the bound on both sides. The value is the view's
            // offset from the start of that span.
            double max = range.Width + bound * 2;
            double val = bound - range.Left;
            // Scroll bar values are int. Everything is divided by one whole factor so Maximum
            // stays within 2^30; for example, 3e9 gives a factor of 3.
            int MaxLossless = 0x40000000;
            if (max > MaxLossless)
            {
                double mult = Math.Ceiling(max / MaxLossless);
                width /= mult;
                max /= mult;
                val /= mult;
            }
            Maximum = (int)Math.Round(max);
            LargeChange = (int)Math.Round(width);
            // Disabled when the view already covers the whole range.
            Enabled = Maximum > LargeChange;
            // Multiply all variables of the actual viewrange range over the maximum of this control
            Value = Enabled ? Math.Min(Math.Max((int)Math.Round(val), 0), Maximum) : 0;
        }
        /// <summary>
        /// Scroll the associated graph
        /// </summary>
        /// <param name="pixels">Offset from the current view positon in pixels. Positive values scroll the view to the End of value range, negative - to the Start. </param>
        public void DoScroll(double pixels)
		{
            _impl.ScrollByX(pixels);
		}
        /// <summary>
        /// Scroll the associated graph to the Start of visiwrange range of the horizontal axis.
        /// </summary>
        public void DoScrollHome()
        {
            _impl.ScrollByX(-_impl.GetWorldViewRect().Width);
        }
        /// <summary>
        /// Scroll the associated graph to the End of x axis range of the horizontal axis.
        /// </summary>
        public void DoScrollEnd()
        {
            _impl.ScrollByX(_impl.GetWorldViewRect().Width);
        }

		private void OnScroll(object sender, System.Windows.Forms.ScrollEventArgs e)
		{
			//
			if (Maximum <= 0)
				return;
			//
			var worldRect = _impl.GetWorldViewRect();
            if (worldRect == null)
                return;
            // Check if the control was already updated, because base.Scroll will set size to graph size.
            if (Width != _impl.GraphSize.Width)
                return;
            //
			switch(e.Type)
			{
			case System.Windows.Forms.ScrollEventType.LargeDecrement:
			case System.Windows.Forms.ScrollEventType.LargeIncrement:
				// A page scroll moves half the bar width in pixels.
				DoScroll((e.NewValue > e.OldValue) ? Width / 2 : -Width / 2);
				break;
			case System.Windows.Forms.ScrollEventType.SmallDecrement:
			case System.Windows.Forms.ScrollEventType.SmallIncrement:
			case System.Windows.Forms.ScrollEventType.ThumbPosition:
			case System.Windows.Forms.ScrollEventType.ThumbTrack:
                // Undoes the scaling from UpdateState, so one bar unit equals that many pixels.
                // Max(1, ...) keeps the unscaled case at 1:1.
                double ptToWorldMult = Math.Max(1, (worldRect.Width + _impl.GraphBound.Width * 2) / Maximum);
                DoScroll((e.NewValue - e.OldValue) * ptToWorldMult);
				break;
			case System.Windows.Forms.ScrollEventType.First:
                // Scrolls by the whole world width in one call.
                DoScrollHome();
				break;
			case System.Windows.Forms.ScrollEventType.Last:
                DoScrollEnd();
				break;
			}
		}
	}
}
