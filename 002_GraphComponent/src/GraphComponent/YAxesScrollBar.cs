/*
 * Scrolls the Y axes sideways when they need more width than their panel shows. AttachTo binds the
 * control implementation and both panels once, then sizes the bar through UpdateState. Each scroll
 * stores the new offset in the implementation, then redraws the header panel (if shown) and the
 * axes panel.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

using Libraries.Drawing;
using Libraries.Themes;

namespace GraphComponent
{
	/// <summary>
	/// YAxesScrollBar
	/// </summary>
	internal class YAxesScrollBar : HScrollBar
	{
		#region Private data
		private GraphControlImpl _impl;
		private DoubleBufferPanel _yHeadPanel, _yAxesPanel;
		#endregion

		#region Constructor

		public YAxesScrollBar()
		{
			this.Scroll += new ScrollEventHandler(OnScroll);
		}
		#endregion

		#region Public members
		public void AttachTo(GraphControlImpl impl, DoubleBufferPanel yHeadPanel, DoubleBufferPanel yAxesPanel)
		{
			if (impl == null || yHeadPanel == null || yAxesPanel == null)
				throw new ArgumentNullException();

			// Connect once only
			if (_impl != null)
				return;

			_impl = impl;
			_yHeadPanel = yHeadPanel;
			_yAxesPanel = yAxesPanel;

			UpdateState();
		}

		public void UpdateState()
		{
			int wMax = _impl.GetYAxesPanelPrefferedWidth(_yAxesPanel.DrawBuffer);
			int wView = _yAxesPanel.Width;
			Enabled = wMax > wView;
			if (!Enabled)
			{
				Value = Maximum = 0;
			}
			else
			{
				Maximum = wMax;
				LargeChange = wView;
				// Small step is the average width per visible axis, e.g. 600 px over 3 axes gives
				// 200.
				SmallChange = wMax / _impl.Axes.CountVisible;
				// Clamps the kept value to 0..wMax-wView, e.g. wMax 600, wView 400 caps it at 200.
				Value = Math.Min(Value, Math.Max(0, wMax - wView));
			}
			_impl.YAxesScrollOffset = Value;
		}

		private void OnScroll(object sender, ScrollEventArgs e)
		{
			if (this.IsDisposed || this.Disposing || e.OldValue == e.NewValue)
				return;

			// Set before redrawing so both panels draw at the new offset.
			_impl.YAxesScrollOffset = e.NewValue;

			// Draw and refresh ...
			if (_impl.Header.Visible)
			{
				_impl.DrawYHead(_yHeadPanel.DrawBuffer, _yHeadPanel.ClientRectangle);
				_yHeadPanel.Refresh();
			}

			_impl.DrawYAxes(_yAxesPanel.DrawBuffer, _yAxesPanel.ClientRectangle);
			_yAxesPanel.Refresh();
		}
		#endregion
	}
}
