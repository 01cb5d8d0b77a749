using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Themes;

namespace Libraries.Drawing
{
    /// <summary>
    /// Encapsulate GDI/GDI+ rendering functionality
    /// </summary>
    public abstract class DrawBuffer : IDisposable
    {
        /// <summary>
        /// Written only by the Size setter, and only after OnResize has seen both the old and the
        /// new value.
        /// </summary>
        private Size _size;
        /// <summary>
        /// Last draw process finished completely without abort
        /// </summary>
        protected bool _isDrawn;

        /// <summary>
        /// Flush buffer content to display
        /// </summary>
        /// <param name="graphics"></param>
        public abstract void DrawTo(Graphics graphics, Rectangle destRect);
        /// <summary>
        /// Flush buffer content to display with region
        /// </summary>
        /// <param name="graphics"></param>
        public abstract void DrawTo(Graphics graphics, Rectangle destRect, Rectangle srcRect);

        /// <summary>
        /// Releases any system resources owned by this object
        /// </summary>
        public abstract void Dispose();
        /// <summary>
        /// Measure pixel size of string with specified font
        /// </summary>
        /// <param name="str"></param>
        /// <param name="fnt"></param>
        /// <returns></returns>
        public abstract SizeF MeasureString(string str, FontDescr fnt);
        /// <summary>
        /// Height in pixels of a text line in the specified font at the vertical resolution of
        /// this buffer; a fractional height is rounded up when roundUp is set, else truncated
        /// </summary>
        public int GetFontHeight(FontDescr fnt, bool roundUp)
        {
            float height = FontCache.Global.Get(fnt).GetHeight(DpiY);
            return roundUp ? (int)Math.Ceiling(height) : (int)height;
        }
        /// <summary>
        /// New GDI+ buffer of the rectangle's size holding a copy of that part of this buffer
        /// </summary>
        public DrawBuffer GetPart(Rectangle rect)
        {
            DrawBufferGdiPlus part = new DrawBufferGdiPlus(rect.Size);
            DrawTo(part.Graphics, new Rectangle(Point.Empty, rect.Size), rect);
            return part;
        }
        /// <summary>
        /// Horizontal resolution value
        /// </summary>
        public abstract float DpiX
        {
            get;
        }
        /// <summary>
        /// Vertical resolution value
        /// </summary>
        public abstract float DpiY
        {
            get;
        }
        /// <summary>
        /// Begin drawing container.
        /// 
        /// Container can store states of buffer i.e. clip rect, transformation matrix
        /// </summary>
        internal abstract void BeginContainer();
        /// <summary>
        /// End drawing container. All parameters restored
        /// </summary>
        internal abstract void EndContainer();
        #region DrawBuffer Members
        /// <summary>
        /// Update the world transformation of this Graphics
        /// </summary>
        /// <param name="left"></param>
        /// <param name="top"></param>
        public abstract void TranslateTransform(float left, float top);

        /// <summary>
        /// Update the clipping region of this Graphics to the rectangle represented by the 
        /// specified System.Drawing.Rectangle structure.
        /// </summary>
        /// <param name="clip"></param>
        public abstract void SetClip(Rectangle clip);

        /// <summary>
        /// Update the clipping region of this Graphics to the rectangle represented by the 
        /// specified System.Drawing.RectangleF structure.
        /// </summary>
        /// <param name="clip"></param>
        public abstract void SetClip(RectangleF clip);

        /// <summary>
        /// Update the clipping region of this Graphics to the rectangle represented by the 
        /// specified System.Drawing.Rectangle structure.
        /// </summary>
        /// <param name="clip"></param>
        public abstract void SetClip(Rectangle clip, CombineMode mode);

        /// <summary>
        /// Update the clipping region of this Graphics to the rectangle represented by the 
        /// specified System.Drawing.RectangleF structure.
        /// </summary>
        /// <param name="clip"></param>
        public abstract void SetClip(RectangleF clip, CombineMode mode);

        /// <summary>
        /// Draws a line connecting the two points specified by the coordinate pairs.
        /// </summary>
        /// <param name="col">Line color</param>
        /// <param name="x1">The x-coordinate of the first point.</param>
        /// <param name="y1">The y-coordinate of the first point.</param>
        /// <param name="x2">The x-coordinate of the second point.</param>
        /// <param name="y2">The y-coordinate of the second point.</param>
        public abstract void DrawLine(PenDescr col, int x1, int y1, int x2, int y2);

        /// <summary>
        /// Draws a line connecting the two points specified by the coordinate pairs.
        /// </summary>
        /// <param name="col">Line color</param>
        /// <param name="x1">The x-coordinate of the first point.</param>
        /// <param name="y1">The y-coordinate of the first point.</param>
        /// <param name="x2">The x-coordinate of the second point.</param>
        /// <param name="y2">The y-coordinate of the second point.</param>
        public abstract void DrawLine(PenDescr col, float x1, float y1, float x2, float y2);

        /// <summary>
        /// Draws a series of line segments that connect an array of points.
        /// </summary>
        /// <param name="col">Line color</param>
        /// <param name="points">Array of System.Drawing.Point structures that represent the points to connect.</param>
        public abstract void DrawLines(PenDescr col, Point[] points);

        /// <summary>
        /// Draws a rectangle outline
        /// </summary>
        /// <param name="col">Border line color</param>
        /// <param name="rect"></param>
        public abstract void DrawRectangle(PenDescr col, Rectangle rect);

        /// <summary>
        /// Fills the interior of a rectangle with the brush
        /// described by col.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect">Rectangle to fill.</param>
        public abstract void FillRectangle(BrushDescr col, Rectangle rect);
        /// <summary>
        /// Fills the interior of a rectangle with the brush
        /// described by col.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect">Rectangle to fill.</param>
        public abstract void FillRectangle(BrushDescr col, RectangleF rect);

        /// <summary>
        /// Draw outline only
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect"></param>
        public abstract void DrawEllipse(PenDescr col, Rectangle rect);

        /// <summary>
        /// Draw outline only
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect"></param>
        public abstract void DrawEllipse(PenDescr col, RectangleF rect);
        /// <summary>
        /// Draws an ellipse
        /// </summary>
        /// <param name="col"></param>
        /// <param name="x">X-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="y">Y-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="width">Width of the rectangle that defines the bounds of the ellipse.</param>
        /// <param name="height">Height of the rectangle that defines the bounds of the ellipse.</param>
        public void DrawEllipse(PenDescr col, int x, int y, int width, int height)
        {
            // Convenience overload. It builds the bounding rectangle and forwards to the abstract
            // Rectangle version, passing width and height as given.
            DrawEllipse(col, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// Draws an ellipse
        /// </summary>
        /// <param name="col"></param>
        /// <param name="x">X-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="y">Y-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="width">Width of the rectangle that defines the bounds of the ellipse.</param>
        /// <param name="height">Height of the rectangle that defines the bounds of the ellipse.</param>
        public void DrawEllipse(PenDescr col, float x, float y, float width, float height)
        {
            // Float variant; forwards to the RectangleF overload.
            DrawEllipse(col, new RectangleF(x, y, width, height));
        }

        /// <summary>
        /// Draws a filled ellipse
        /// </summary>
        /// <param name="col"></param>
        /// <param name="x">X-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="y">Y-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="width">Width of the rectangle that defines the bounds of the ellipse.</param>
        /// <param name="height">Height of the rectangle that defines the bounds of the ellipse.</param>
        public void FillEllipse(BrushDescr col, int x, int y, int width, int height)
        {
            // Builds the bounding rectangle and forwards to the abstract Rectangle version.
            FillEllipse(col, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// Draws a filled ellipse
        /// </summary>
        /// <param name="col"></param>
        /// <param name="x">X-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="y">Y-coordinate of the upper-left corner of the rectangle that defines 
        /// the bounds of the ellipse.
        /// </param>
        /// <param name="width">Width of the rectangle that defines the bounds of the ellipse.</param>
        /// <param name="height">Height of the rectangle that defines the bounds of the ellipse.</param>
        public void FillEllipse(BrushDescr col, float x, float y, float width, float height)
        {
            // Float variant; forwards to the RectangleF overload.
            FillEllipse(col, new RectangleF(x, y, width, height));
        }

        /// <summary>
        /// Draws an filled ellipse
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect">Rectangle that defines the bounds of the ellipse.</param>
        public abstract void FillEllipse(BrushDescr col, Rectangle rect);
        /// <summary>
        /// Draws an filled ellipse
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect">Rectangle that defines the bounds of the ellipse.</param>
        public abstract void FillEllipse(BrushDescr col, RectangleF rect);

        /// <summary>
        /// Draw text at specified position using specified format rect
        /// </summary>
        /// <param name="str">The text to be drawn.</param>
        /// <param name="fnt">Font to use</param>
        /// <param name="col">Color to use</param>
        /// <param name="x">Position</param>
        /// <param name="y">Position</param>
        /// <param name="format">Text formatting options.</param>
        public abstract void DrawString(string str, FontDescr fnt, BrushDescr col, int x, int y, StringFormat format);

        /// <summary>
        /// Draw text at specified position using specified format rect
        /// </summary>
        /// <param name="str">The text to be drawn.</param>
        /// <param name="fnt">Font to use</param>
        /// <param name="col">Color to use</param>
        /// <param name="x">Position</param>
        /// <param name="y">Position</param>
        public abstract void DrawString(string str, FontDescr fnt, BrushDescr col, int x, int y);

        /// <summary>
        /// Draw text in specified rectangle using specified format rect
        /// </summary>
        /// <param name="str">The text to be drawn.</param>
        /// <param name="fnt">Font to use</param>
        /// <param name="col">Color to use</param>
        /// <param name="clip">Rectangular area to draw within</param>
        /// <param name="format">Text formatting options.</param>
        public abstract void DrawString(string str, FontDescr fnt, BrushDescr col, Rectangle clip, StringFormat format);
        /// <summary>
        /// Fills the interior of a polygon defined by an array of points specified by Point structures. 
        /// This method alternates the filling mode.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to fill.</param>
        /// <param name="mode">Determines how the interior of this path is determined.</param>
        public abstract void FillPolygon(BrushDescr col, Point[] pts, FillMode mode);

        /// <summary>
        /// Fills the interior of a polygon defined by an array of points specified by Point structures. 
        /// This method alternates the filling mode.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to fill.</param>
        /// <param name="mode">Determines how the interior of this path is determined.</param>
        public abstract void FillPolygon(BrushDescr col, PointF[] pts, FillMode mode);

        /// <summary>
        /// Fills the interior of a polygon defined by an array of points specified by Point structures. 
        /// This method alternates the filling mode.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to fill.</param>
        public void FillPolygon(BrushDescr col, Point[] pts)
        {
            // With Alternate fill, a point is inside when a ray from it crosses the outline an odd
            // number of times. A five-pointed star drawn as one path therefore keeps its central
            // pentagon unfilled.
            FillPolygon(col, pts, FillMode.Alternate);
        }
        /// <summary>
        /// Fills the interior of a polygon defined by an array of points specified by Point structures. 
        /// This method alternates the filling mode.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to fill.</param>
        public void FillPolygon(BrushDescr col, PointF[] pts)
        {
            // Same default fill mode as the Point[] overload.
            FillPolygon(col, pts, FillMode.Alternate);
        }
        /// <summary>
        /// Draws the outline of a polygon defined by an array of points
        /// </summary>
        /// <param name="col"></param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to draw.</param>
        public abstract void DrawPolygon(PenDescr col, Point[] pts);

        /// <summary>
        /// Fills the interior of a polygon defined by an array of points and draw border using
        /// specified colors. 
        /// This method alternates the filling mode.
        /// </summary>
        /// <param name="colFill">Fill color</param>
        /// <param name="colBorder">Border (outline) color</param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to fill.</param>
        /// <param name="mode">Determines how the interior of this path is determined.</param>
        public void DrawAndFillPolygon(BrushDescr colFill, PenDescr colBorder, Point[] pts)
        {
            // Uses the same Alternate default as FillPolygon.
            DrawAndFillPolygon(colFill, colBorder, pts, FillMode.Alternate);
        }
        /// <summary>
        /// Fills the interior of a polygon defined by an array of points and draw border using
        /// specified colors. 
        /// This method alternates the filling mode.
        /// </summary>
        /// <param name="colFill">Fill color</param>
        /// <param name="colBorder">Border (outline) color</param>
        /// <param name="pts">Array of Point structures that represent the vertices of the polygon to fill.</param>
        /// <param name="mode">Determines how the interior of this path is determined.</param>
        public abstract void DrawAndFillPolygon(BrushDescr colFill, PenDescr colBorder, Point[] pts, FillMode mode);

        /// <summary>
        /// Draws the specified Image at the specified location and with the specified size,
        /// clip to destination rectangle does not scale the image
        /// </summary>
        /// <param name="image">Image to draw</param>
        /// <param name="rect">The location and size of the drawn image.</param>
        public abstract void DrawImageUnscaledAndClipped(Image image, Rectangle rect);

        /// <summary>
        /// Updates the world transformation for this System.Drawing.DrawBuffer by prepending
        /// a clockwise rotation by the specified angle
        /// </summary>
        public abstract void RotateTransform(float angle);
        /// <summary>
        /// Gets or sets the rendering quality for this System.Drawing.Graphics.
        /// </summary>
        public abstract SmoothingMode SmoothingMode
        {
            // Applies only to drawing done after the change; content already drawn keeps its
            // smoothing.
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Initialize new instance of Graphics for drawing with specified sizes
        /// </summary>
        protected DrawBuffer(Size size)
        {
            // Goes through the Size setter, so OnResize runs from here, before any derived
            // constructor body and with oldSize equal to 0×0. A derived constructor must assign
            // its own fields after this call, because the override may reset them during it.
            Size = size;
        }

        /// <summary>
        /// Drawing surface size
        /// </summary>
        public Size Size
        {
            get
            {
                return _size;
            }
            set
            {
                if (value.Width <= 0 && value.Height <= 0)
                {
                    throw new ArgumentException("Invalid size", "value");
                }
                // OnResize is called before _size changes, so Size still returns the old value
                // during the call. A surface created lazily from Size inside OnResize would get
                // the old dimensions.
                OnResize(_size, value);
                _size = value;
            }
        }

        /// <summary>
        /// Called when size of buffer is changed
        /// </summary>
        /// <param name="oldSize"></param>
        /// <param name="newSize"></param>
        protected virtual void OnResize(Size oldSize, Size newSize)
        {
            // Any resize invalidates the last completed drawing, so the chart has to redraw before
            // this buffer counts as current again.
            this._isDrawn = false;
        }

        /// <summary>
        /// Erase buffer data
        /// </summary>
        public virtual void Clear()
        {
            // Derived classes free their surfaces in Clear. The flag is reset so a cleared buffer
            // is never reported as fully drawn.
            _isDrawn = false;
        }

        #region DrawBuffer Members

        /// <summary>
        /// Only rendering code inside the assembly can mark a pass as complete. Set it to true only
        /// after a draw finishes without abort.
        /// </summary>
        internal bool IsDrawn
        {
            get
            {
                return _isDrawn;
            }
            set
            {
                _isDrawn = value;
            }
        }

        #region DrawBuffer Members

        /// <summary>
        /// Draws a rectangle outline
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect"></param>
        /// <returns></returns>
        public void DrawRectangle(PenDescr col, int x, int y, int width, int height)
        {
            // Builds the rectangle and forwards to the abstract overload.
            DrawRectangle(col, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// Fills the interior of a rectangle with the brush
        /// described by col.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect">Rectangle to fill.</param>
        public void FillRectangle(BrushDescr col, int x, int y, int width, int height)
        {
            // Builds the rectangle and forwards to the abstract Rectangle overload.
            FillRectangle(col, new Rectangle(x, y, width, height));
        }
        /// <summary>
        /// Fills the interior of a rectangle with the brush
        /// described by col.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="rect">Rectangle to fill.</param>
        public void FillRectangle(BrushDescr col, float x, float y, float width, float height)
        {
            // Float variant; forwards to the RectangleF overload.
            FillRectangle(col, new RectangleF(x, y, width, height));
        }

        #endregion

        #endregion

        /// <summary>
        /// Container that support exception-safe RAII-stile on .Net
        /// </summary>
        public class Container : IDisposable
        {
            /// <summary>
            /// Set once in the constructor. The Container never owns or disposes the buffer itself.
            /// </summary>
            DrawBuffer _parent;
            /// <summary>
            /// Begin container. Container call DrawBuffer.BeginContainer in c-tor and call
            /// DrawBuffer.EndContainer in d-tor
            /// </summary>
            /// <param name="parent"></param>
            public Container(DrawBuffer parent)
            {
                this._parent = parent;
                // If BeginContainer throws, no Container object exists, so there is nothing to
                // end.
                _parent.BeginContainer();
            }
            #region IDisposable Members
            /// <summary>
            /// Call EndContainer on parent DrawBuffer.
            /// </summary>
            public void Dispose()
            {
                // Each Dispose ends one container level, so call it exactly once per Container and
                // dispose nested ones in reverse order, as a using block does. Without using, an
                // exception would leave clip and transform changes in place.
                this._parent.EndContainer();
            }
            #endregion
        }
    }
}
