/*
 * Draws either into an in-memory bitmap or straight onto a Graphics handed in by the caller, and
 * copies the bitmap to another Graphics on DrawTo. The bitmap and its Graphics are created
 * together on the first read of Graphics. Resizing and Clear both release them, so the next read
 * builds a new pair at the current size. Only a Graphics this buffer created itself is disposed by
 * it.
 */
using System.Drawing;

namespace Libraries.Drawing
{
    /// <summary>
    /// Cached graphics for GDI+.
    /// 
    /// </summary>
    internal class DrawBufferGdiPlus : DrawBufferGraphicsBased
    {
        private Bitmap _bitmap = null;
        private Graphics _graphics = null;
        /// <summary>
        /// False only for a Graphics supplied by the caller; Dispose then drops the reference
        /// without disposing the object.
        /// </summary>
        private bool _ownGraphics = true;

        /// <summary>
        /// Create new instance of graphics
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        public DrawBufferGdiPlus(Size size)
            : base(size)
        {
            _ownGraphics = true;
        }

        public DrawBufferGdiPlus(Graphics g, Size size)
            : base(size)
        {
            _graphics = g;
            _ownGraphics = false;
        }

        protected override void OnResize(Size oldSize, Size newSize)
        {
            // Keep the current bitmap when the size is unchanged; with no bitmap yet, as during
            // construction, the clear still runs.
            if (_bitmap != null && oldSize == newSize)
            {
                return;
            }
            base.OnResize(oldSize, newSize);
            Clear();
        }

        #region DrawBufferGraphicsBased Members

        public override Graphics Graphics
        { 
            get 
            {
                if (_graphics == null)
                {
                    if (_bitmap == null)
                    {
                        // The bitmap takes the size that is current at first read; a zero width or
                        // height makes the Bitmap constructor throw.
                        _bitmap = new Bitmap(this.Size.Width, this.Size.Height);
                    }
                    _graphics = Graphics.FromImage(_bitmap);
                    _ownGraphics = true;
                }
                return _graphics;
            }
        }

        #endregion

        /// <summary>
        /// Clear content
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            Dispose();
        }

        /// <summary>
        /// Copy cached graphic to display with scaling
        /// </summary>
        /// <param name="g"></param>
        public override void DrawTo(Graphics graphics, Rectangle destRect)
        {
            // Nothing is copied until Graphics has been read since the last clear, because only
            // that read creates the bitmap.
            if (_bitmap != null)
            {
                graphics.DrawImage(_bitmap, destRect);
            }
        }

        /// <summary>
        /// Copy cached graphic to display
        /// </summary>
        /// <param name="g"></param>
        public override void DrawTo(Graphics graphics, Rectangle destRect, Rectangle srcRect)
        {
            if (_bitmap != null)
            {
                // srcRect is given in bitmap pixels and is stretched to fill destRect.
                graphics.DrawImage(this._bitmap, destRect, srcRect, GraphicsUnit.Pixel);
            }
        }
        /// <summary>
        /// Release all allocated resources
        /// </summary>
        public override void Dispose()
        {
            // The Graphics is released before the bitmap it draws into, and both fields are nulled
            // so that a repeated call skips them.
            if (this._graphics != null && _ownGraphics)
            {
                _graphics.Dispose();
            }
            _graphics = null;
            if (this._bitmap != null)
            {
                _bitmap.Dispose();
            }
            _bitmap = null;
            base.Dispose();
        }
    }
}
