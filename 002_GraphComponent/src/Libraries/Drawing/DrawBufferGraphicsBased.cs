/*
 * Implements every drawing primitive of the abstract buffer by forwarding it to one System.Drawing
 * Graphics, which each subclass supplies through the abstract Graphics property. Pen, brush and
 * font descriptions are turned into GDI+ objects through the global caches on each call, so
 * callers only pass descriptions. Clip and transform changes are made on that same Graphics, and
 * BeginContainer and EndContainer bracket them so that they are undone in nesting order. Every
 * member reads Graphics, so in a subclass that builds its surface lazily, the first drawing,
 * measuring or DPI call creates that surface.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Themes;

namespace Libraries.Drawing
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
            // Subclasses may create the surface on first read, so the members below fetch it
            // through this property each time.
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
        public override SizeF MeasureString(string str, FontDescr fnt)
        {
            // Measuring reads Graphics too, so on a lazily built buffer this call alone allocates
            // the drawing surface.
            return this.Graphics.MeasureString(str, FontCache.Global.Get(fnt));
        }


        /// <summary>
        /// Horizontal resolution value
        /// </summary>
        public override float DpiX
        {
            get
            {
                // The resolution is that of the Graphics in use, so GetFontHeight in the base
                // class measures text at this surface's DPI.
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
            // Each begin pushes the saved GDI+ state, so EndContainer restores clip and transform
            // last-in, first-out; DrawBuffer.Container pairs the two calls in a using block.
            _GraphicContainers.Push(Graphics.BeginContainer());
        }

        /// <summary>
        /// End drawing container. All parameters restored
        /// </summary>
        internal override void EndContainer()
        {
            // An EndContainer with no matching begin is ignored instead of throwing on the empty
            // stack.
            if (_GraphicContainers.Count == 0)
            {
                return;
            }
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
        /// Owns no resources of its own; subclasses release their surfaces first and then call
        /// this.
        /// </summary>
        public override void Dispose()
        {
            
        }

        public override void TranslateTransform(float left, float top)
        {
            // Transforms build up on the Graphics until an enclosing container ends; a newly
            // created Graphics starts again from the identity transform.
            Graphics.TranslateTransform(left, top);
        }
        public override void SetClip(Rectangle clip)
        {
            // Without a mode the rectangle replaces the current clip; the overloads with a mode
            // combine it with the existing clip.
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

        public override void FillRectangle(BrushDescr col, Rectangle rect)
        {
            // Fills take the brush and outlines the pen of the global caches, so each description
            // is created only once.
            Graphics.FillRectangle(BrushCache.Global.Get(col), rect);
        }
        public override void FillRectangle(BrushDescr col, RectangleF rect)
        {
            Graphics.FillRectangle(BrushCache.Global.Get(col), rect);
        }
        public override void DrawLine(PenDescr col, int x1, int y1, int x2, int y2)
        {
            // Integer and float overloads map to the matching GDI+ overloads, so float coordinates
            // are not rounded here.
            Graphics.DrawLine(PenCache.Global.Get(col), x1, y1, x2, y2);
        }

        public override void DrawLine(PenDescr col, float x1, float y1, float x2, float y2)
        {
            Graphics.DrawLine(PenCache.Global.Get(col), x1, y1, x2, y2);
        }

        public override void DrawLines(PenDescr col, Point[] points)
        {
            Graphics.DrawLines(PenCache.Global.Get(col), points);
        }

        public override void DrawRectangle(PenDescr col, Rectangle rect)
        {
            Graphics.DrawRectangle(PenCache.Global.Get(col), rect);
        }

        public override void DrawEllipse(PenDescr col, Rectangle rect)
        {
            Graphics.DrawEllipse(PenCache.Global.Get(col), rect);
        }
        public override void DrawEllipse(PenDescr col, RectangleF rect)
        {
            Graphics.DrawEllipse(PenCache.Global.Get(col), rect);
        }

        public override void FillEllipse(BrushDescr col, Rectangle rect)
        {
            Graphics.FillEllipse(BrushCache.Global.Get(col), rect);
        }
        public override void FillEllipse(BrushDescr col, RectangleF rect)
        {
            Graphics.FillEllipse(BrushCache.Global.Get(col), rect);
        }

        public override void DrawString(string str, FontDescr fnt, BrushDescr col, int x, int y, StringFormat format)
        {
            Graphics.DrawString(str, FontCache.Global.Get(fnt), BrushCache.Global.Get(col), x, y, format);
        }

        public override void DrawString(string str, FontDescr fnt, BrushDescr col, int x, int y)
        {
            Graphics.DrawString(str, FontCache.Global.Get(fnt), BrushCache.Global.Get(col), x, y);
        }

        public override void DrawString(string str, FontDescr fnt, BrushDescr col, Rectangle clip, StringFormat format)
        {
            Graphics.DrawString(str, FontCache.Global.Get(fnt), BrushCache.Global.Get(col), clip, format);
        }
        public override void FillPolygon(BrushDescr col, Point[] pts, FillMode mode)
        {
            Graphics.FillPolygon(BrushCache.Global.Get(col), pts, mode);
        }
        public override void FillPolygon(BrushDescr col, PointF[] pts, FillMode mode)
        {
            Graphics.FillPolygon(BrushCache.Global.Get(col), pts, mode);
        }
        public override void DrawPolygon(PenDescr col, Point[] pts)
        {
            Graphics.DrawPolygon(PenCache.Global.Get(col), pts);
        }
        public override void DrawAndFillPolygon(BrushDescr colFill, PenDescr colBorder, Point[] pts, FillMode mode)
        {
            // The fill comes first so that the outline is painted over the edge of the interior
            // and stays visible.
            Graphics.FillPolygon(BrushCache.Global.Get(colFill), pts, mode);
            Graphics.DrawPolygon(PenCache.Global.Get(colBorder), pts);
        }

        public override void DrawImageUnscaledAndClipped(Image image, Rectangle rect)
        {
            // The image keeps its own size, with its top-left corner at rect's corner, and
            // anything outside rect is cut off.
            Graphics.DrawImageUnscaledAndClipped(image, rect);
        }

        public override void RotateTransform(float angle)
        {
            // The angle is in degrees and is added to any transform already set, until a container
            // ends.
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
                // The mode is stored on the Graphics itself, so a subclass that rebuilds its
                // Graphics starts again from the GDI+ default.
                Graphics.SmoothingMode = value;
            }
        }
        #endregion
        #endregion
    }
}
