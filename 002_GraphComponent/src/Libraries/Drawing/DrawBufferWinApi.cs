/*
 * Renders through a GDI memory device context that holds a GDI bitmap, with a Graphics created
 * over that DC, and copies to the display with BitBlt. The DC and bitmap are made through GetMemDC
 * on the first read of Graphics. Resizing and Clear release the Graphics, the selected bitmap and
 * the DC in reverse order of creation, so the next read rebuilds them at the current size.
 */
using System;
using System.Drawing;
using GraphComponent.Helpers.WinAPI;

namespace Libraries.Drawing
{
    /// <summary>
    /// GDI implementation
    /// </summary>
    internal class DrawBufferWinApi : DrawBufferGraphicsBased
    {
        private Graphics _graphics = null;
        private IntPtr _memDC = IntPtr.Zero;
        private IntPtr _HBitmap = IntPtr.Zero;
        private IntPtr _HOldSelectedObj = IntPtr.Zero;

        public DrawBufferWinApi(Size size) : base(size)
        {
        }

        protected override void OnResize(Size oldSize, Size newSize)
        {
            // Only an unchanged size with an existing DC skips the rebuild; with no DC yet, as
            // during construction, the clear still runs.
            if (oldSize == newSize && _memDC != IntPtr.Zero)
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
                    // The Graphics wraps the memory DC, so it must be disposed before the DC is
                    // deleted, which Dispose does.
                    _graphics = Graphics.FromHdc(this.GetMemDC()); 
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
        /// Copy cached graphics to display
        /// </summary>
        /// <param name="g"></param>
        public override void DrawTo(Graphics graphics, Rectangle destRect)
        {
            if (_memDC == IntPtr.Zero)
            {
                return;
            }
            IntPtr HDC = graphics.GetHdc();
            // An unscaled copy of destRect's size, taken from the buffer's top-left; SRCCOPY
            // overwrites the destination pixels.
            WinApi.BitBlt(HDC, destRect.X, destRect.Y, destRect.Width, destRect.Height, _memDC, 0, 0, (uint)WinApi.TernaryRasterOperations.SRCCOPY);
            graphics.ReleaseHdc(HDC);
        }

        /// <summary>
        /// Copy cached graphics to display
        /// </summary>
        /// <param name="g"></param>
        public override void DrawTo(Graphics graphics, Rectangle destRect, Rectangle srcRect)
        {
            if (_memDC == IntPtr.Zero)
            {
                return;
            }
            IntPtr HDC = graphics.GetHdc();
            WinApi.BitBlt(HDC, destRect.X, destRect.Y, destRect.Width, destRect.Height, _memDC, srcRect.X, srcRect.Y, (uint)WinApi.TernaryRasterOperations.SRCCOPY);
            graphics.ReleaseHdc(HDC);
        }

        /// <summary>
        /// Get DC for drawing. DC is cached in private variable
        /// </summary>
        /// <returns></returns>
        private IntPtr GetMemDC()
        {
            if (_memDC == IntPtr.Zero)
            {
                // A null argument makes a memory DC compatible with the current screen.
                _memDC = WinApi.CreateCompatibleDC(IntPtr.Zero);
                // The managed Bitmap serves only to produce a GDI bitmap of the buffer's size;
                // GetHbitmap makes a separate GDI object, so the managed one is disposed at once
                // while _HBitmap is kept until Dispose.
                using (Bitmap image = new Bitmap(Size.Width, Size.Height))
                {
                    _HBitmap = image.GetHbitmap();
                    // The DC's original object is saved so it can be selected back before
                    // deletion, because a bitmap still selected into a DC cannot be deleted.
                    _HOldSelectedObj = WinApi.SelectObject(_memDC, _HBitmap);
                }
            }
            return _memDC;
        }

        public override void Dispose()
        {
            if (_graphics != null)
            {
                _graphics.Dispose();
            }
            _graphics = null;
            // Selecting the saved object back releases _HBitmap from the DC, so that DeleteObject
            // can free it before the DC itself is deleted.
            if (_HOldSelectedObj != IntPtr.Zero && _memDC != IntPtr.Zero)
            {
                WinApi.SelectObject(_memDC, _HOldSelectedObj);
            }
            _HOldSelectedObj = IntPtr.Zero;
            if (_HBitmap != IntPtr.Zero)
            {
                WinApi.DeleteObject(_HBitmap);
            }
            _HBitmap = IntPtr.Zero;
            if (_memDC != IntPtr.Zero)
            {
                WinApi.DeleteDC(_memDC);
            }
            // Handles are reset to zero so that a second call skips them and GetMemDC knows it has
            // to rebuild.
            _memDC = IntPtr.Zero;
            base.Dispose();
        }
    }
}
