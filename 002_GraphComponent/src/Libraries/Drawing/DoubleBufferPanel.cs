namespace Libraries.Drawing {

	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;


	/// <summary>
	///	The double buffer panel, that supports different drawing types.
	/// </summary>
	public class DoubleBufferPanel : Panel {

		/// <summary>
		///	Constructor.
		/// </summary>
		public DoubleBufferPanel() {
			// Framework double buffering is off because this panel keeps its own DrawBuffer and
			// paints from it.
			base.DoubleBuffered = false;
			// With AllPaintingInWmPaint and the empty OnPaintBackground, no separate background
			// erase happens, which avoids flicker.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
			// Applies the changed styles to an already created handle.
			UpdateStyles();
		}

		/// <summary>
		///	Get or set if this panel will be completely redrawn in 
		///	Paint delegate call. Use this feature if you want to
		///	draw dynamic overlay objects over this panel. To avoid 
		///	complete panel redraw, you would draw them directly
		///	on screen (e.Graphics) instead of buffer of this panel
		///	(DrawBuffer.Graphics).
		/// </summary>
		[Description("Get or set if this panel will be completely redrawn in "
			+ "Paint delegate call. Use this feature if you want to "
			+ "draw dynamic overlay objects over this panel. To avoid "
			+ "complete panel redraw, you would draw them directly "
			+ "on screen (e.Graphics) instead of buffer of this panel "
			+ "(DrawBuffer.Graphics).")]
		public bool ManualDraw {
			get {

				return _manualDraw;
			}
			set {
				_manualDraw = value;
			}
		}

		/// <summary>
		///	Get or set draw buffer type.
		/// </summary>
		[DefaultValue(DrawBufferType.WinApi)]
		public DrawBufferType DrawType {
			get {
				return _drawType;
			}
			set {

				// Check if changed
				if (_drawType == value) {
					return;
				}
				// Switching type discards the current buffer and its content. The next DrawBuffer
				// access creates one of the new type at the current client size, so everything
				// must be redrawn.
				_drawType = value;

				// Remove currently used
				if (_drawBuffer != null) {
					_drawBuffer.Dispose();
				}
				_drawBuffer = null;
			}
		}

		/// <summary>
		///	Get draw buffer.
		/// </summary>
		public DrawBuffer DrawBuffer {
			get {

				// Create on demand
				if (_drawBuffer == null) {
					// Created at the current ClientSize. A type value not handled here leaves the
					// buffer null.
					// gdi32 exists only on Windows: elsewhere every panel draws with GDI+.
					if (_drawType == DrawBufferType.GDIPlus || Environment.OSVersion.Platform != PlatformID.Win32NT) {
						_drawBuffer = new DrawBufferGdiPlus(ClientSize);
					} else if (_drawType == DrawBufferType.WinApi) {
						_drawBuffer = new DrawBufferWinApi(ClientSize);
					} else if (_drawType == DrawBufferType.RazorWinApi) {
						_drawBuffer = new DrawBufferRazorWinApi(ClientSize);
					}
				}

				return _drawBuffer;
			}
		}

		/// <summary>
		///	Get or set if the buffer has been completely drawn.
		/// </summary>
		/// <remarks>
		///	Set value to true only if class is in ManualDraw mode by owner,
		///	and the owner has ensured points of current draw buffer.
		/// </remarks>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsDrawn {
			get {
				// Reading the flag creates the buffer if none exists yet.
				return DrawBuffer.IsDrawn;
			}
			set {
				// Do this flag has sense only for manual draw mode
				if (_manualDraw == true) {
					// Outside manual draw mode OnPaint manages this flag, so writes from outside
					// are ignored.
					DrawBuffer.IsDrawn = value;
				}
			}
		}

		/// <summary>
		///	Clear double buffered panel.
		/// </summary>
		public void Clear() {
			// Clearing never creates a buffer.
			if (_drawBuffer != null) {
				_drawBuffer.Clear();
			}
		}

		/// <summary>
		///	Draw current buffer to destination device.
		/// </summary>
		/// <param name="destGraphics">The destination device for paint.</param>
		/// <param name="destRect">The rectangle of destination device to be repainted.</param>		
		public void DrawTo(Graphics destGraphics, Rectangle destRect) {
			DrawBuffer.DrawTo(destGraphics, destRect);
		}

		/// <summary>
		///	Draw current buffer to destination device.
		/// </summary>
		/// <param name="destGraphics">The destination device for paint.</param>
		/// <param name="destRect">The rectangle of destination device to be repainted.</param>
		/// <param name="srcRect">The rectangle of source device (current buffer) to be taken from.</param>		
		public void DrawTo(Graphics destGraphics, Rectangle destRect, Rectangle srcRect) {
			DrawBuffer.DrawTo(destGraphics, destRect, srcRect);
		}

		/// <summary>
		///	Paint messages & events
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) {

			// Raises the Paint event before the buffer is copied below. Outside manual draw mode,
			// anything handlers draw on e.Graphics is then covered by the buffer.
			base.OnPaint(e);

			// Paint if Design Mode
			if (DesignMode) {
				// Needed in the designer because OnPaintBackground paints nothing.
				e.Graphics.Clear(BackColor);
			}

			// Check for gaining control input focus
			if ((_manualDraw == true)
				|| e.ClipRectangle.IsEmpty
				|| (_drawBuffer == null)) {
				// In manual draw mode the owner paints in its Paint handler. With an empty clip or
				// no buffer there is nothing to copy.
				return;
			}

			// Paint this double buffered panel
			_drawBuffer.IsDrawn = false;
			// The whole client area is copied, not just the clip rectangle.
			_drawBuffer.DrawTo(e.Graphics, ClientRectangle);
			_drawBuffer.IsDrawn = true;
		}

		/// <summary>
		///	Re-create if size changed
		/// </summary>
		protected override void OnResize(EventArgs eventargs) {

			// Size.IsEmpty is true only when width and height are both zero, as when minimised.
			// The buffer then keeps its previous size. Any other size creates the buffer if it is
			// missing.
			base.OnResize(eventargs);

			// ClientSize may be empty
			if (ClientRectangle.Size.IsEmpty == false) {

				// Resize of double buffer (It automatically invalidates buffer content & flags)
				DrawBuffer.Size = ClientRectangle.Size;
			}
		}

		/// <summary>
		///	Make background fill override to avoid flickering while repaint (in Design Mode too).
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
			// Background painting is done directly in OnPaint method
		}

		/// <summary>
		///	Dispose resources.
		/// </summary>
		protected override void Dispose(bool disposing) {

			// Destroy double buffer
			if (disposing && (_drawBuffer != null)) {
				// The buffer is released only on an explicit Dispose, not from the finalizer path.
				_drawBuffer.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		///	Manual draw only flag, off by default.
		/// </summary>
		private bool _manualDraw = false;

		/// <summary>
		///	Drawing buffer.
		/// </summary>
		private DrawBuffer _drawBuffer = null;

		/// <summary>
		///	Drawing buffer type.
		/// </summary>
		private DrawBufferType _drawType = DrawBufferType.WinApi;
	}
}
