using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GraphComponent
{
    /// <summary>
    /// System.Drawing.Graphics based DrawBuffer
    /// </summary>
    internal abstract class DrawBufferGraphicsBased : DrawBuffer
    {
        /// <summary>
        /// Graphics used for drawing
        /// </summary>
        public abstract Graphics Graphics
        {
            // Derived classes create the surface lazily here. Every member below that touches
            // Graphics therefore allocates it on first use, at the current Size.
            get;
        }

        /// <summary>
        /// Represent stack of nested graphic containers
        /// </summary>
        private Stack<GraphicsContainer> _GraphicContainers = new Stack<GraphicsContainer>();

        /// <summary>
        /// Initialize new instance of Graphics for drawing with specified sizes
        /// </summary>
        protected DrawBufferGraphicsBased(Size size)
            : base(size)
        {
        }
        #region DrawBuffer Members

        /// <summary>
        /// Measure pixel size of string with specified font
        /// </summary>
        /// <param name="str"></param>
        /// <param name="fnt"></param>
        /// <returns></returns>
        public override SizeF MeasureString(string str, ThemeFont fnt)
        {
            // Measuring needs a Graphics for font metrics, so it forces the surface to exist.
            return this.Graphics.MeasureString(str, fnt.Font);
        }


        /// <summary>
        /// Horizontal resolution value
        /// </summary>
        public override float DpiX
        {
            get
            {
                return Graphics.DpiX;
            }
        }
        /// <summary>
        /// Vertical resolution value
        /// </summary>
        public override float DpiY
        {
            get
            {
                return Graphics.DpiY;
            }
        }

        /// <summary>
        /// Begin drawing container.
        /// 
        /// Container can store states of buffer i.e. clip rect, transformation matrix
        /// </summary>
        internal override void BeginContainer()
        {
            // Container tokens are kept last-in-first-out, so EndContainer always restores the
            // innermost saved state first.
            _GraphicContainers.Push(Graphics.BeginContainer());
        }

        /// <summary>
        /// End drawing container. All parameters restored
        /// </summary>
        internal override void EndContainer()
        {
            // An EndContainer without a matching BeginContainer is ignored rather than failing.
            if (_GraphicContainers.Count == 0)
            {
                return;
            }
            // Restores clip, transform and rendering settings to what they were at the matching
            // BeginContainer.
            Graphics.EndContainer(_GraphicContainers.Pop());
        }

        #region DrawBuffer Members


        protected override void OnResize(Size oldSize, Size newSize)
        {
            base.OnResize(oldSize, newSize);
            this._isDrawn = false;
        }

        public override void Clear()
        {
            base.Clear();
        }

        /// <summary>
        /// Nothing to release at this level. Derived Dispose overrides free their surfaces and call
        /// this last.
        /// </summary>
        public override void Dispose()
        {
            
        }

        public override void TranslateTransform(float left, float top)
        {
            Graphics.TranslateTransform(left, top);
        }
        public override void SetClip(Rectangle clip)
        {
            Graphics.SetClip(clip);
        }
        public override void SetClip(RectangleF clip)
        {
            Graphics.SetClip(clip);
        }
        public override void SetClip(Rectangle clip, CombineMode mode)
        {
            Graphics.SetClip(clip, mode);
        }
        public override void SetClip(RectangleF clip, CombineMode mode)
        {
            Graphics.SetClip(clip, mode);
        }

        public override void FillRectangle(IThemeColor col, Rectangle rect)
        {
            // Fills use the theme color's Brush and outlines use its Pen; both come from the same
            // IThemeColor.
            Graphics.FillRectangle(col.Brush, rect);
        }
        public override void FillRectangle(IThemeColor col, RectangleF rect)
        {
            Graphics.FillRectangle(col.Brush, rect);
        }
        public override void DrawLine(IThemeColor col, int x1, int y1, int x2, int y2)
        {
            Graphics.DrawLine(col.Pen, x1, y1, x2, y2);
        }

        public override void DrawLine(IThemeColor col, float x1, float y1, float x2, float y2)
        {
            Graphics.DrawLine(col.Pen, x1, y1, x2, y2);
        }

        public override void DrawLines(IThemeColor col, Point[] points)
        {
            Graphics.DrawLines(col.Pen, points);
        }

        public override void DrawRectangle(IThemeColor col, Rectangle rect)
        {
            Graphics.DrawRectangle(col.Pen, rect);
        }

        public override void DrawEllipse(IThemeColor col, Rectangle rect)
        {
            Graphics.DrawEllipse(col.Pen, rect);
        }
        public override void DrawEllipse(IThemeColor col, RectangleF rect)
        {
            Graphics.DrawEllipse(col.Pen, rect);
        }

        public override void FillEllipse(IThemeColor col, Rectangle rect)
        {
            Graphics.FillEllipse(col.Brush, rect);
        }
        public override void FillEllipse(IThemeColor col, RectangleF rect)
        {
            Graphics.FillEllipse(col.Brush, rect);
        }

        public override void DrawString(string str, ThemeFont fnt, IThemeColor col, int x, int y, StringFormat format)
        {
            Graphics.DrawString(str, fnt.Font, col.Brush, x, y, format);
        }

        public override void DrawString(string str, ThemeFont fnt, IThemeColor col, int x, int y)
        {
            Graphics.DrawString(str, fnt.Font, col.Brush, x, y);
        }

        public override void DrawString(string str, ThemeFont fnt, IThemeColor col, Rectangle clip, StringFormat format)
        {
            Graphics.DrawString(str, fnt.Font, col.Brush, clip, format);
        }
        public override void FillPolygon(IThemeColor col, Point[] pts, FillMode mode)
        {
            Graphics.FillPolygon(col.Brush, pts, mode);
        }
        public override void FillPolygon(IThemeColor col, PointF[] pts, FillMode mode)
        {
            Graphics.FillPolygon(col.Brush, pts, mode);
        }
        public override void DrawPolygon(IThemeColor col, Point[] pts)
        {
            Graphics.DrawPolygon(col.Pen, pts);
        }
        public override void DrawAndFillPolygon(IThemeColor colFill, IThemeColor colBorder, Point[] pts, FillMode mode)
        {
            // The fill runs first, so the outline is drawn on top and stays fully visible along
            // the edge.
            Graphics.FillPolygon(colFill.Brush, pts, mode);
            Graphics.DrawPolygon(colBorder.Pen, pts);
        }

        public override void DrawImageUnscaledAndClipped(Image image, Rectangle rect)
        {
            Graphics.DrawImageUnscaledAndClipped(image, rect);
        }

        public override void RotateTransform(float angle)
        {
            // The angle is in degrees, clockwise, and is prepended to the current transform. Wrap
            // the call in a Container to undo it.
            Graphics.RotateTransform(angle);
        }
        public override SmoothingMode SmoothingMode
        {
            get
            {
                return Graphics.SmoothingMode;
            }
            set
            {
                Graphics.SmoothingMode = value;
            }
        }
        #endregion
        #endregion
    }
}
