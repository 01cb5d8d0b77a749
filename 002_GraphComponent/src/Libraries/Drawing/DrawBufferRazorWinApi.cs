/*
 * Renders with GDI+ into a 32-bit ARGB bitmap, and copies it to the display by locking its pixels
 * and passing them to SetDIBitsToDevice along with a matching bitmap header. The bitmap, header
 * and Graphics are built together on the first read of Graphics. Resizing and Clear release them,
 * so the next read rebuilds them at the new size, and DrawTo does nothing until then.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using GraphComponent.Helpers.WinAPI;

namespace Libraries.Drawing
{
    /// <summary>
    /// Caching RAZOR-style drawing
    /// </summary>
    internal class DrawBufferRazorWinApi : DrawBufferGraphicsBased
    {
        Bitmap _bitmap;
        /// <summary>
        /// Describes the locked pixels to GDI; it is filled only together with a new bitmap, so it
        /// always matches that bitmap's size and format.
        /// </summary>
        WinApi.BITMAPINFO _BI;
        Graphics _graphics;

        /// <summary>
        /// Create new instance of graphic
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        public DrawBufferRazorWinApi(Size size)
            : base(size)
        {
        }

        protected override void OnResize(Size oldSize, Size newSize)
        {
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
                        _bitmap = new Bitmap(Size.Width, Size.Height, PixelFormat.Format32bppArgb);
                        _BI = new WinApi.BITMAPINFO();
                        _BI.biHeader.bihBitCount = 32;
                        _BI.biHeader.bihPlanes = 1;
                        // 40 is the byte size of the header structure that GDI expects in this
                        // field.
                        _BI.biHeader.bihSize = 40;
                        _BI.biHeader.bihWidth = Size.Width;
                        // A negative height marks a top-down image, so the first row at Scan0 is
                        // read as the top row, matching the order of the GDI+ bitmap.
                        _BI.biHeader.bihHeight = -Size.Height;
                        // Four bytes per pixel with no padding, since 32-bit rows are always
                        // 4-byte aligned; for example 100 by 50 pixels gives 20000 bytes.
                        _BI.biHeader.bihSizeImage = Size.Width * Size.Height * 4;
                    }
                    _graphics = Graphics.FromImage(_bitmap);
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
        /// Copy cached graphic to display
        /// </summary>
        /// <param name="graphics"></param>
        public override void DrawTo(Graphics graphics, Rectangle destRect) 
        {
            if (_bitmap == null)
            {
                return;
            }
            IntPtr HDC = graphics.GetHdc();
            // A read-only lock in the same format gives a fixed pointer to the pixels for the GDI
            // call; it is undone before the device context goes back, and the Graphics may not be
            // used while its HDC is held.
            System.Drawing.Imaging.BitmapData data = _bitmap.LockBits(new Rectangle(0,0, _bitmap.Width, _bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // Copies without scaling: destRect's width and height only limit the area, the source
            // starts at pixel (0,0), and every bitmap row is passed as a scan line.
            WinApi.SetDIBitsToDevice(
                HDC,
                destRect.X,
                destRect.Y,
                destRect.Width,
                destRect.Height,
                0,
                0,
                0,
                _bitmap.Height,
                data.Scan0,
                ref _BI,
                0
             );

            _bitmap.UnlockBits(data);
            graphics.ReleaseHdc(HDC);
        }
        /// <summary>
        /// Copy cached graphic to display
        /// </summary>
        /// <param name="graphics"></param>
        public override void DrawTo(Graphics graphics, Rectangle destRect, Rectangle srcRect)
        {
            if (_bitmap == null)
            {
                return;
            }
            IntPtr HDC = graphics.GetHdc();
            BitmapData data = _bitmap.LockBits(new Rectangle(0, 0, _bitmap.Width, _bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // The same copy, with the source origin moved to srcRect's corner; srcRect's size is
            // not used, so destRect's size sets how much is copied.
            WinApi.SetDIBitsToDevice(
                HDC,
                destRect.X,                                   
                destRect.Y,                                   
                destRect.Width,                         
                destRect.Height,                        
                srcRect.X,                                                  
                srcRect.Y,                                                  
                0,                                                  
                _bitmap.Height,                               
                data.Scan0,                                    
                ref _BI,                                            
                0                                                   
             );

            _bitmap.UnlockBits(data);
            graphics.ReleaseHdc(HDC);
        }
        /// <summary>
        /// Release all allocated resources
        /// </summary>
        public override void Dispose()
        {
            // The Graphics is released before the bitmap it draws into; _BI is left as it is and
            // is refilled when the next bitmap is built.
            if (_graphics != null)
            {
                _graphics.Dispose();
            }
            _graphics = null;
            if (_bitmap != null)
            {
                _bitmap.Dispose();
            }
            _bitmap = null;
            base.Dispose();
        }
    }
}
