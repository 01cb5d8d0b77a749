/*
 * Maps data values to pixel positions along one screen direction using the linear rule pixel =
 * value * scale + origin. From that mapping it derives the visible minimum and maximum, the tick
 * marks and the text labels. View changes run from SetView, Zoom and Pan through SetScale and
 * SetOrigin into UpdateRange, which caches the range and marks ticks dirty. UpdateTicks must run
 * after a change before GetTicks, GetMajorTicks or SnapToTick reflect the new view. The axis also
 * keeps a sorted list of graph wrappers and a list of markers it owns. When it has exactly one
 * graph and its own name, unit, caption, brush or icon is unset, it uses that graph's. Its state
 * is written and read in one fixed field order, led by the number 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace GraphComponent
{
    internal partial class Axis : q, IComparable<Axis>, IDisposable
    {
        public object Tag;
        /// <summary>
        /// Null means GetName falls back to the name of a sole graph.
        /// </summary>
        string name;
        /// <summary>
        /// Null means GetUnit falls back to the unit of a sole graph.
        /// </summary>
        string unit;
        /// <summary>
        /// Null means GetCaption builds the caption from the graph, name and unit instead.
        /// </summary>
        string caption;
        /// <summary>
        /// Decides the sign of scale (SetScale keeps it negative when true) and which pixel end
        /// UpdateRange treats as the minimum.
        /// </summary>
        bool vertical;
        /// <summary>
        /// Set only through SetColor. While null, GetBrush uses the sole graph's brush.
        /// </summary>
        br brush;
        /// <summary>
        /// Always a clone the axis owns. It is disposed when replaced in SetIcon and in Dispose.
        /// </summary>
        Image icon;
        /// <summary>
        /// Invoked by SetIcon with the icon size before and after the change, even when both are
        /// equal.
        /// </summary>
        public IconSizeChangedHandler IconSizeChanged;
        /// <summary>
        /// Set by the owner. Passed to cdx.chg when the sort key changes or the last graph leaves.
        /// </summary>
        int index;
        int order;
        /// <summary>
        /// Kept up incrementally by AddGraph and RemoveGraph from each graph's cub() at that
        /// moment. A later change to a graph's cub() is not recounted here.
        /// </summary>
        int visibleGraphCount;

        /// <summary>
        /// Mirrors graphs[0].cgp() after AddGraph and RemoveGraph. CompareTo orders axes by it,
        /// ordinally.
        /// </summary>
        string sortKey;
        /// <summary>
        /// Set at the start of Dispose. RemoveGraph and a second Dispose return early once it is
        /// true.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Pixel inset kept at each end of the axis. SetPixelLength caps it at (length - 1) / 2.
        /// </summary>
        protected int margin;

        /// <summary>
        /// Cached ends of the visible range, recomputed by UpdateRange from the full pixel length.
        /// </summary>
        protected double minimum;
        protected double maximum;
        /// <summary>
        /// Major tick spacing in value units, chosen by UpdateTicks.
        /// </summary>
        protected double tickStep;
        /// <summary>
        /// Pixel position of value zero.
        /// </summary>
        protected double origin;
        /// <summary>
        /// Pixels per value unit. SetScale never lets it become zero, and it is negative on a
        /// vertical axis.
        /// </summary>
        protected double scale;
        /// <summary>
        /// SetAppearance requires that its aby() returns this axis.
        /// </summary>
        protected cp appearance;
        /// <summary>
        /// Subtracted from values before UpdateTicks places and labels them, so tick values and
        /// labels are offsets from it.
        /// </summary>
        protected double reference;

        /// <summary>
        /// Copied, hashed and written, and only read back through GetCustomFlag.
        /// </summary>
        protected bool customFlag;
        private MarkerAddedHandler markerAdded;
        private MarkerRemovedHandler markerRemoved;

        /// <summary>
        /// Field initializers have already run, so ResetView sees pixelLength 1 and resolution
        /// 1e-9. For a horizontal axis it ends with scale 0.05 and origin 0.5, which maps -10..10
        /// onto 0..1. The appearance is created first because it is built around this axis.
        /// </summary>
        public Axis(bool vertical)
        {
            this.vertical = vertical;
            appearance = new cp(this);
            ResetView();
            // Registers the prefix refresh with dd and runs it once at once, so the prefix table
            // is filled before any label is formatted.
            dd.agc(UpdateUnitPrefixes);
            UpdateUnitPrefixes();
        }
        /// <summary>
        /// Kept sorted by GraphWrapper's own comparison so that AddGraph can binary-search it.
        /// </summary>
        internal List<GraphWrapper> graphs = new List<GraphWrapper>();
        /// <summary>
        /// Starts true so the first UpdateTicks builds the tick list.
        /// </summary>
        protected bool ticksDirty = true;
        /// <summary>
        /// Starts at 1, not 0, so GetEffectiveMaxScale and ResetView have a non-zero span to work
        /// with.
        /// </summary>
        protected int pixelLength = 1;
        /// <summary>
        /// Bounds on the magnitude of scale, applied in SetScale. On a vertical axis they are
        /// mirrored to negative values.
        /// </summary>
        protected double minScale = 1e-08;
        protected double maxScale = 1e+08;
        /// <summary>
        /// Built by UpdateTicks in ascending value order, which the binary search in SnapToTick
        /// depends on.
        /// </summary>
        protected List<Tick> ticks = new List<Tick>();
        protected int majorTickLength = 8;
        protected int minorTickLength = 6;
        /// <summary>
        /// Smallest value step shown in labels. It also limits how far in GetEffectiveMaxScale lets
        /// the axis zoom.
        /// </summary>
        protected double resolution = GetMinResolution();
        protected string prefixText = string.Empty;
        protected string suffixText = string.Empty;
        /// <summary>
        /// Nine prefix texts, parallel by index to prefixFactors and prefixThresholds. Entry 4
        /// stays empty and pairs with factor 1. UpdateUnitPrefixes rewrites the other entries.
        /// </summary>
        protected string[] unitPrefixes = { ee.avx(1454612053), ee.avx(1454612045), ee.avx(1454612037), ee.avx(1454610877), string.Empty, ee.avx(1454610869), ee.avx(1454610861), ee.avx(1454610853), ee.avx(1454610845) };
        protected double[] prefixFactors = { 1e+12, 1e+09, 1e+06, 1000, 1, 0.001, 0.000001, 1e-09, 1e-12 };
        /// <summary>
        /// The smallest rounded value that selects each prefix in FormatValue. For example, 0.5
        /// first passes entry 4 (0.1 &lt;= 0.5) and prints unscaled, while 0.05 first passes entry
        /// 5 (0.0001 &lt; 0.05) and prints as 50 with that prefix.
        /// </summary>
        protected double[] prefixThresholds = { 1e+12, 1e+09, 1e+06, 1000, 0.1, 0.0001, 1e-07, 1e-10, 1e-13 };
        protected List<cu> markers = new List<cu>();
        /// <summary>
        /// Copies view, scale limits, tick lengths, resolution and flag. It clones the icon and
        /// each marker for the new axis and, when asked, wraps each graph for it. Caption, brush,
        /// index, order, sort key and the prefix and suffix texts are not copied.
        /// </summary>
        protected Axis(Axis source, bool copyGraphs)
        {
            name = source.name;
            unit = source.unit;
            vertical = source.vertical;
            minimum = source.minimum;
            maximum = source.maximum;
            reference = source.reference;
            margin = source.margin;
            pixelLength = source.pixelLength;
            origin = source.origin;
            scale = source.scale;
            minScale = source.minScale;
            maxScale = source.maxScale;
            appearance = source.appearance.__n1069b035484a6aa810b6cc53(this);
            resolution = source.resolution;
            customFlag = source.customFlag;
            majorTickLength = source.majorTickLength;
            minorTickLength = source.minorTickLength;
            if (source.icon != null)
            {
                icon = (Image)source.icon.Clone();
            }

            // Each marker copy is produced by the marker's own method, given the new axis.
            foreach (cu marker in source.markers)
            {
                markers.Add((cu)marker.__n467074b6bddacfc8922a4a0d(this));
            }

            // The visible count is rebuilt from the copied graphs rather than taken from the
            // source.
            visibleGraphCount = 0;
            if (copyGraphs)
            {
                foreach (GraphWrapper graph in source.graphs)
                {
                    if (graph.cub())
                    {
                        visibleGraphCount++;
                    }

                    // Appended in source order, which is already sorted. AddGraph is not used, so
                    // sortKey stays unset here.
                    graphs.Add(new GraphWrapper(graph, this));
                }
            }

            // The copy registers its own prefix refresh, separately from the source axis.
            dd.agc(UpdateUnitPrefixes);
            UpdateUnitPrefixes();
        }
        /// <summary>
        /// Leaves every field at its initializer, with appearance null. It neither resets the view
        /// nor registers with dd.
        /// </summary>
        protected Axis()
        {
        }

        /// <summary>
        /// Range that IsValid tests values against through chp.
        /// </summary>
        protected static af validRange = new af(-8.988465674311579E+307, 8.988465674311579E+307);

        /// <summary>
        /// Computed once from a constant string and returned by the parameterless
        /// __nab91116e045fbaffb912098a.
        /// </summary>
        static readonly int typeId = ee.avx(1454605103).GetHashCode();
        /// <summary>
        /// Order of preference: the explicit name, then the name of a sole graph, then an empty
        /// string. With two or more graphs and no name, the result is empty.
        /// </summary>
        public string GetName()
        {
            if (name != null)
            {
                return name;
            }

            if (graphs.Count == 1)
            {
                return graphs[0].cgn();
            }

            return string.Empty;
        }

        public void SetName(string value)
        {
            name = value;
        }

        /// <summary>
        /// Same order of preference as GetName, using the graph's cgo().
        /// </summary>
        public virtual string GetUnit()
        {
            if (unit != null)
            {
                return unit;
            }

            if (graphs.Count == 1)
            {
                return graphs[0].cgo();
            }

            return string.Empty;
        }

        public virtual void SetUnit(string value)
        {
            unit = value;
        }

        public void SetCaption(string value)
        {
            caption = value;
        }

        /// <summary>
        /// Order of preference: the explicit caption, then a sole graph's cgm() text. Otherwise it
        /// combines name and unit: if either is empty only the other is returned, and if both are
        /// present they are joined by a constant separator.
        /// </summary>
        public string GetCaption()
        {
            if (caption != null)
            {
                return caption;
            }

            if (graphs.Count == 1)
            {
                return graphs[0].cgm().ToString();
            }

            string axisName = GetName();
            string axisUnit = GetUnit();
            if (string.IsNullOrEmpty(axisName))
            {
                return axisUnit ?? string.Empty;
            }

            if (string.IsNullOrEmpty(axisUnit))
            {
                return axisName ?? string.Empty;
            }

            return axisName + ee.avx(1454605264) + axisUnit;
        }

        public bool IsVertical()
        {
            return vertical;
        }

        /// <summary>
        /// Returns the explicit brush, else a sole graph's brush, else null.
        /// </summary>
        public am GetBrush()
        {
            if (brush != null)
            {
                return brush;
            }

            if (graphs.Count == 1)
            {
                return graphs[0].cue();
            }

            return null;
        }

        /// <summary>
        /// The old brush is disposed only when its zj() is null. A new brush is created on every
        /// call.
        /// </summary>
        public void SetColor(Color color)
        {
            if (brush != null && brush.zj() == null)
            {
                brush.Dispose();
            }

            brush = new br(color);
        }

        /// <summary>
        /// Takes the lowest chl() and highest sm() over the visible graphs whose cgh is set. With
        /// none, low stays +infinity and high stays -infinity, so high &gt;= low fails and null is
        /// returned.
        /// </summary>
        public af GetValueRange()
        {
            double low = double.PositiveInfinity;
            double high = double.NegativeInfinity;
            foreach (GraphWrapper graph in GetVisibleGraphs())
            {
                if (graph.cgh != null)
                {
                    if (low > graph.cgh.chl())
                    {
                        low = graph.cgh.chl();
                    }

                    if (high < graph.cgh.sm())
                    {
                        high = graph.cgh.sm();
                    }
                }
            }

            if (high >= low)
            {
                return new af(low, high);
            }

            return null;
        }

        /// <summary>
        /// Takes the extremes of uh/ui as left/right and uj/uk as bottom/top over the visible
        /// graphs whose cgg is set. A direction with no data collapses to 0..0 rather than
        /// returning null.
        /// </summary>
        public al GetBounds()
        {
            double left = double.PositiveInfinity;
            double right = double.NegativeInfinity;
            double bottom = double.PositiveInfinity;
            double top = double.NegativeInfinity;
            foreach (GraphWrapper graph in GetVisibleGraphs())
            {
                if (graph.cgg != null)
                {
                    if (left > graph.cgg.uh())
                    {
                        left = graph.cgg.uh();
                    }

                    if (right < graph.cgg.ui())
                    {
                        right = graph.cgg.ui();
                    }

                    if (bottom > graph.cgg.uj())
                    {
                        bottom = graph.cgg.uj();
                    }

                    if (top < graph.cgg.uk())
                    {
                        top = graph.cgg.uk();
                    }
                }
            }

            if (right < left)
            {
                left = 0;
                right = 0;
            }

            if (top < bottom)
            {
                bottom = 0;
                top = 0;
            }

            return new al(left, right, bottom, top);
        }

        public virtual bool IsEnabled()
        {
            return true;
        }

        public virtual bool IsInteractive()
        {
            return true;
        }

        /// <summary>
        /// Centres the icon by shrinking the bounds by half the spare space on each side. With
        /// 24x24 bounds and a 16x16 image, dx = dy = 4, giving a 16x16 box offset by 4. A larger
        /// image gets dx = 0 and fills the bounds. With no icon at all, the fallback brush and
        /// bounds go to the graphics' other call.
        /// </summary>
        public void DrawIcon(fi graphics, Rectangle bounds, am fallback)
        {
            Image image = GetIcon();
            if (image != null)
            {
                int dx = Math.Max(0, (bounds.Width - image.Width) / 2);
                int dy = Math.Max(0, (bounds.Height - image.Height) / 2);
                bounds.Inflate(-dx, -dy);
                graphics.__ne00998ce675cd60272531866(image, bounds);
            }
            else
            {
                graphics.__nd962004e077b41a4bb5b311a(fallback, bounds);
            }
        }

        /// <summary>
        /// Falls back to 16x16 when there is no icon.
        /// </summary>
        public Size GetIconSize()
        {
            Image image = GetIcon();
            if (image != null)
            {
                return image.Size;
            }

            return new Size(16, 16);
        }

        /// <summary>
        /// Uses the sole graph's icon only while no own icon is set. With several graphs and no own
        /// icon, the result is null.
        /// </summary>
        public Image GetIcon()
        {
            if (graphs.Count == 1 && icon == null)
            {
                return graphs[0].cuj();
            }

            return icon;
        }

        /// <summary>
        /// Passing the current icon does nothing. An image wider or taller than 64 pixels throws.
        /// The old size is measured before the old icon is disposed, and the axis stores a clone,
        /// so the caller keeps its own image.
        /// </summary>
        public void SetIcon(Image image)
        {
            if (icon == image)
            {
                return;
            }

            if (image != null)
            {
                if (image.Width > 64 || image.Height > 64)
                {
                    throw new ArgumentException(ee.avx(1454605273), ee.avx(1454607931));
                }
            }

            Size oldSize = GetIconSize();
            if (icon != null)
            {
                icon.Dispose();
            }

            icon = image != null ? (Image)image.Clone() : null;
            Size newSize = GetIconSize();
            if (IconSizeChanged != null)
            {
                IconSizeChanged(this, oldSize, newSize);
            }
        }

        public int GetIndex()
        {
            return index;
        }
        internal void SetIndex(int value)
        {
            index = value;
        }

        public int GetOrder()
        {
            return order;
        }

        internal void SetOrder(int value)
        {
            order = value;
        }

        public int GetVisibleGraphCount()
        {
            return visibleGraphCount;
        }

        internal void SetVisibleGraphCount(int value)
        {
            visibleGraphCount = value;
        }

        public string GetSortKey()
        {
            return sortKey;
        }

        /// <summary>
        /// Returns when the new key is ordinally equal to the old one. Otherwise, if there is an
        /// owner, the axis is passed to owner.chg with its index and then to owner.Add.
        /// </summary>
        internal void SetSortKey(string value)
        {
            if (string.CompareOrdinal(value, sortKey) == 0)
            {
                return;
            }

            sortKey = value;
            if (cdx != null)
            {
                w owner = cdx;
                owner.chg(index, false);
                owner.Add(this);
            }
        }

        public bool HasVisibleGraphs()
        {
            return visibleGraphCount > 0;
        }
        /// <summary>
        /// Binary search gives the insert point. When it finds a match, the loop moves forward past
        /// every graph whose cgp() equals the new one. With keys a, b, b, c, inserting another b
        /// lands before c, so equal keys keep their arrival order. The visible count and sort key
        /// are then updated from graphs[0].
        /// </summary>
        internal void AddGraph(GraphWrapper graph)
        {
            int position = graphs.BinarySearch(graph);
            if (position < 0)
            {
                position = ~position;
            }
            else
            {
                while (position < graphs.Count && string.CompareOrdinal(graphs[position].cgp(), graph.cgp()) == 0)
                {
                    position++;
                }
            }

            graphs.Insert(position, graph);
            if (graph.cub())
            {
                var count = GetVisibleGraphCount();
                SetVisibleGraphCount(count + 1);
            }

            string firstKey = graphs[0].cgp();
            if (string.CompareOrdinal(firstKey, sortKey) != 0)
            {
                SetSortKey(firstKey);
            }
        }

        /// <summary>
        /// Finds the graph by reference, not by comparison, and ignores one that is not present.
        /// Removing the last graph calls cdx.chg with this axis's index and disposes the axis, so
        /// an axis does not stay alive without graphs.
        /// </summary>
        internal void RemoveGraph(GraphWrapper graph)
        {
            if (disposed)
            {
                return;
            }

            int position = graphs.FindIndex(item => ReferenceEquals(item, graph));
            if (position < 0)
            {
                return;
            }

            if (graph.cub())
            {
                var count = GetVisibleGraphCount();
                SetVisibleGraphCount(count - 1);
            }

            graphs.RemoveAt(position);
            if (graphs.Count == 0)
            {
                cdx.chg(GetIndex(), false);
                Dispose();
                return;
            }

            GetVisibleGraphCount();
            // After a removal the first graph may differ, so the sort key is refreshed from it.
            string firstKey = graphs[0].cgp();
            if (string.CompareOrdinal(firstKey, sortKey) != 0)
            {
                SetSortKey(firstKey);
            }
        }

        /// <summary>
        /// Wraps the current list without copying. Dispose swaps in a new list, so a view taken
        /// earlier keeps showing the old list.
        /// </summary>
        public IList<GraphWrapper> GetGraphs()
        {
            return graphs.AsReadOnly();
        }

        /// <summary>
        /// Builds a new filtered list on each call, from cub() at that moment.
        /// </summary>
        public List<GraphWrapper> GetVisibleGraphs()
        {
            return graphs.FindAll(graph => graph.cub());
        }

        /// <summary>
        /// Always builds a base Axis. A derived axis must override this to copy its own type.
        /// </summary>
        public virtual object Clone(bool copyGraphs)
        {
            return new Axis(this, copyGraphs);
        }

        /// <summary>
        /// The flag is set first, so any RemoveGraph that reaches this axis during teardown returns
        /// at its guard. Markers are removed from the end so each index stays valid as the list
        /// shrinks, and disposing = true skips their ady(true) call. The graph list is swapped out
        /// before the loop, so the loop runs over a list that no axis method changes any more.
        /// </summary>
        public virtual void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            ticks.Clear();
            int count = markers.Count;
            while (count-- > 0)
            {
                RemoveMarker(markers[count], true);
            }

            dd.agd(UpdateUnitPrefixes);
            if (icon != null)
            {
                icon.Dispose();
            }

            icon = null;
            List<GraphWrapper> oldGraphs = graphs;
            graphs = new List<GraphWrapper>();
            foreach (GraphWrapper graph in oldGraphs)
            {
                graph.Dispose();
            }

            visibleGraphCount = 0;
        }

        public bool IsDisposed()
        {
            return disposed;
        }

        /// <summary>
        /// Passes the target to adw on each marker.
        /// </summary>
        public void AssignToMarkers(bm target)
        {
            foreach (cu marker in GetMarkers())
            {
                marker.adw(target);
            }
        }

        /// <summary>
        /// Ordinal comparison of sort keys, in which a null key sorts before any non-null key.
        /// </summary>
        public int CompareTo(Axis other)
        {
            return string.CompareOrdinal(sortKey, other.GetSortKey());
        }

        public int GetPixelLength()
        {
            return pixelLength;
        }

        protected void SetPixelLengthValue(int value)
        {
            pixelLength = value;
        }

        public int GetMargin()
        {
            return margin;
        }

        protected void SetMarginValue(int value)
        {
            margin = value;
        }

        /// <summary>
        /// Returns false for a non-positive length or a negative margin. The margin is capped so at
        /// least one pixel lies between the insets: length 10 with margin 7 becomes margin 4. The
        /// values shown at the old inner ends are mapped onto the new ones. Horizontal example:
        /// scale 2, origin 0, length 100, margin 0 shows 0..50. Moving to length 200 with margin 10
        /// gives SetView(0, 50, 10, 190), so scale = 180 / 50 = 3.6 and origin = 10.
        /// </summary>
        public virtual bool SetPixelLength(int length, int newMargin)
        {
            if (length <= 0 || newMargin < 0)
            {
                return false;
            }

            int maxMargin = (length - 1) / 2;
            if (newMargin > maxMargin)
            {
                newMargin = maxMargin;
            }

            if (pixelLength == length && margin == newMargin)
            {
                return true;
            }

            // Both end values must be read under the old length and margin, before those fields
            // change.
            double startValue = PixelToValue((double)margin);
            double endValue = PixelToValue((double)(pixelLength - margin));
            pixelLength = length;
            margin = newMargin;
            SetView(startValue, endValue, margin, pixelLength - margin);
            return true;
        }

        public virtual double GetMinimum()
        {
            return minimum;
        }

        public virtual double GetMaximum()
        {
            return maximum;
        }

        /// <summary>
        /// Uses the whole pixel length, not the margins. A vertical axis reads its minimum at the
        /// bottom pixel because its scale is negative. After ResetView with length 1, scale -0.05
        /// and origin 0.5, this gives (1 - 0.5) / -0.05 = -10 and (0 - 0.5) / -0.05 = 10.
        /// </summary>
        protected virtual void UpdateRange()
        {
            double low = PixelToValue((double)(vertical ? pixelLength : 0));
            double high = PixelToValue((double)(vertical ? 0 : pixelLength));
            if (minimum == low && maximum == high)
            {
                return;
            }

            minimum = low;
            maximum = high;
            ticksDirty = true;
        }

        /// <summary>
        /// Major tick distance in pixels.
        /// </summary>
        internal double GetTickSpacing()
        {
            return Math.Abs(tickStep * scale);
        }

        internal double GetTickStep()
        {
            return tickStep;
        }

        protected virtual double GetOrigin()
        {
            return origin;
        }

        /// <summary>
        /// An invalid value resets the whole view instead of being stored. An unchanged value skips
        /// UpdateRange.
        /// </summary>
        protected virtual void SetOrigin(double value)
        {
            if (!IsValid(value))
            {
                ResetView();
                return;
            }

            if (origin == value)
            {
                return;
            }

            origin = value;
            UpdateRange();
        }

        protected double GetScale()
        {
            return scale;
        }

        /// <summary>
        /// Zero or an invalid value resets the view. A horizontal axis clamps to [minScale,
        /// effective max]. A vertical axis clamps to [-effective max, -minScale], so a positive
        /// value such as 0.5 on a vertical axis becomes -minScale.
        /// </summary>
        protected void SetScale(double value)
        {
            if (!IsValid(value) || value == 0)
            {
                ResetView();
                return;
            }

            double lowest = vertical ? -GetEffectiveMaxScale() : minScale;
            double highest = vertical ? -minScale : GetEffectiveMaxScale();
            value = Math.Min(Math.Max(value, lowest), highest);
            if (scale == value)
            {
                return;
            }

            scale = value;
            UpdateRange();
        }

        public double GetMinScale()
        {
            return minScale;
        }

        /// <summary>
        /// Non-positive values are ignored. The current scale is not clamped again until the next
        /// SetScale.
        /// </summary>
        public void SetMinScale(double value)
        {
            if (value > 0)
            {
                minScale = value;
            }
        }

        public double GetMaxScale()
        {
            return maxScale;
        }

        public void SetMaxScale(double value)
        {
            if (value > 0)
            {
                maxScale = value;
            }
        }

        /// <summary>
        /// Caps zoom so the whole length spans at least ten resolution steps. With length 500 and
        /// resolution 0.01 the cap is 500 / 10 / 0.01 = 5000 pixels per unit, so the axis shows
        /// 0.1, which is ten steps of 0.01.
        /// </summary>
        protected double GetEffectiveMaxScale()
        {
            return Math.Min(maxScale, pixelLength / 10d / resolution);
        }

        /// <summary>
        /// Shows -10..10 across the full length. SetView reverses the value order on a vertical
        /// axis.
        /// </summary>
        protected virtual void ResetView()
        {
            SetView(-10d, 10d, 0, pixelLength);
        }

        /// <summary>
        /// Inverse of ValueToPixel. It relies on SetScale keeping scale non-zero.
        /// </summary>
        public virtual double PixelToValue(double pixel)
        {
            return (pixel - origin) / scale;
        }

        public virtual double ValueToPixel(double value)
        {
            return value * scale + origin;
        }

        /// <summary>
        /// Keeps results within -32768..32767. NaN and negative infinity map to the low end,
        /// positive infinity to the high end.
        /// </summary>
        internal virtual double ValueToClampedPixel(double value)
        {
            if (double.IsNegativeInfinity(value) || double.IsNaN(value))
            {
                return -32768;
            }

            if (double.IsPositiveInfinity(value))
            {
                return 32767;
            }

            return Math.Min(Math.Max(ValueToPixel(value), -32768), 32767);
        }

        /// <summary>
        /// In this class the result is the same for every value, because the argument is ignored
        /// and only the scale is used.
        /// </summary>
        internal virtual double GetValuePerPixel(double value)
        {
            return Math.Abs(1d / scale);
        }

        /// <summary>
        /// Lowering the origin by the given number of pixels moves the content toward lower pixels.
        /// Ticks are marked dirty even when SetOrigin changes nothing.
        /// </summary>
        public virtual void Pan(double pixels)
        {
            ticksDirty = true;
            SetOrigin(origin - pixels);
        }

        /// <summary>
        /// Keeps the value under centerPixel fixed. Example with scale 1, origin 0, factor 2 at
        /// pixel 100: the centre value is 100, the scale becomes 2 and 100 maps to 200, so Pan(100)
        /// sets origin -100 and 100 lands on pixel 100 again. When clamping limits the scale, the
        /// centre still holds but the zoom is smaller. A factor of exactly 1 returns early, and an
        /// invalid or non-positive factor throws.
        /// </summary>
        public virtual void Zoom(double factor, double centerPixel)
        {
            if (factor == 1)
            {
                return;
            }

            if (!IsValid(factor) || factor <= 0)
            {
                string message = ee.avx(1454605189);
                throw new ArgumentOutOfRangeException(ee.avx(1454604391), factor, message);
            }

            double centerValue = PixelToValue(centerPixel);
            SetScale(GetScale() * factor);
            Pan(ValueToPixel(centerValue) - centerPixel);
        }

        /// <summary>
        /// Pixels are put in ascending order. Values are put in ascending order for a horizontal
        /// axis and descending order for a vertical one, since (start &gt; end) != vertical swaps
        /// them when their order disagrees with the orientation. That gives the scale its sign.
        /// Equal pixels or equal values skip rescaling and only centre the view. Ticks are marked
        /// dirty even when invalid values make the call return.
        /// </summary>
        public virtual void SetView(double startValue, double endValue, int startPixel, int endPixel)
        {
            ticksDirty = true;
            if (!IsValid(startValue) || !IsValid(endValue))
            {
                return;
            }

            if (startPixel > endPixel)
            {
                int pixel = startPixel;
                startPixel = endPixel;
                endPixel = pixel;
            }

            if (startValue > endValue != vertical)
            {
                double value = startValue;
                startValue = endValue;
                endValue = value;
            }

            if (startPixel != endPixel && startValue != endValue)
            {
                SetScale((endPixel - startPixel) / (endValue - startValue));
            }

            // Pans so that the middle value lands on the middle pixel.
            Pan(ValueToPixel((startValue + endValue) / 2) - (startPixel + endPixel) / 2d);
        }

        public cp GetAppearance()
        {
            return appearance;
        }

        /// <summary>
        /// Null is replaced by a new appearance built for this axis. Any other value must report
        /// this axis through aby(), otherwise an exception is thrown.
        /// </summary>
        public void SetAppearance(cp value)
        {
            if (value == null)
            {
                value = new cp(this);
            }

            if (value.aby() != this)
            {
                throw new Exception(ee.avx(1454604402));
            }

            appearance = value;
        }

        /// <summary>
        /// Filters on IsLabeled, which UpdateTicks sets only on major ticks. It returns a new list
        /// each call.
        /// </summary>
        public IList<Tick> GetMajorTicks()
        {
            List<Tick> result = new List<Tick>();
            foreach (Tick tick in ticks)
            {
                if (tick.IsLabeled)
                {
                    result.Add(tick);
                }
            }

            return result.AsReadOnly();
        }

        public IList<Tick> GetTicks()
        {
            return ticks.AsReadOnly();
        }

        /// <summary>
        /// Ordered by Value alone, which lets SnapToTick binary-search the tick list. Position is
        /// in pixels. In UpdateTicks, Value is an offset from the reference, and IsZero marks a
        /// major tick within one minor step of it.
        /// </summary>
        public struct Tick : IComparable<Tick>
        {
            public double Value;
            public string Label;
            public double Position;
            public int Length;
            public bool IsMajor;
            public bool IsZero;
            public bool IsLabeled;
            public int CompareTo(Tick other)
            {
                return Value.CompareTo(other.Value);
            }
            public override string ToString()
            {
                return string.Format(ee.avx(1454605057), Value, Label, Position);
            }
        }

        /// <summary>
        /// Searches the ticks as last built by Value. An exact hit snaps to that tick. Otherwise
        /// the pixel distances to the two neighbouring ticks are compared against the tolerance,
        /// and a tie goes to the lower tick. With neighbours at pixels 100 and 110, a probe at 104
        /// and tolerance 5, the distances are 4 and 6, so it snaps to the lower one. An empty list,
        /// or any exception, returns false with NaN.
        /// </summary>
        public bool SnapToTick(double value, int tolerance, out double snapped)
        {
            Tick probe = default(Tick);
            probe.Value = value;
            probe.Position = ValueToPixel(value);
            try
            {
                int position = ticks.BinarySearch(probe);
                if (position >= 0)
                {
                    snapped = ticks[position].Value;
                    return true;
                }

                position = ~position;
                double before = position > 0 ? Math.Abs(probe.Position - ticks[position - 1].Position) : double.PositiveInfinity;
                double after = position < ticks.Count ? Math.Abs(ticks[position].Position - probe.Position) : double.PositiveInfinity;
                if (before <= tolerance && before <= after)
                {
                    snapped = ticks[position - 1].Value;
                    return true;
                }

                if (after <= tolerance && after < before)
                {
                    snapped = ticks[position].Value;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            snapped = double.NaN;
            return false;
        }

        /// <summary>
        /// Rounds a magnitude up to 1, 2, 5 or 10 times a power of ten. For 37: exponent 1, base
        /// 10, ceil(3.7) = 4 is above 2, so the step becomes 50. For 12: ceil(1.2) = 2 gives 20.
        /// Every branch but the exact-mantissa-1 case uses 10 subdivisions, while a step of exactly
        /// 10 keeps 10 with 2 subdivisions. Zero yields 1 with 10 subdivisions, and the original
        /// sign is restored.
        /// </summary>
        public static double RoundStep(double step, out int subdivisions)
        {
            if (step == 0)
            {
                subdivisions = 10;
                return 1;
            }

            bool negative = step < 0;
            if (step < 0)
            {
                step = -step;
            }

            int exponent = (int)Math.Floor(Math.Log10(step));
            double rounded = Math.Pow(10, exponent);
            subdivisions = (int)Math.Ceiling(step / rounded);
            if (subdivisions > 5)
            {
                subdivisions = 10;
                rounded *= 10;
            }
            else if (subdivisions > 2)
            {
                subdivisions = 10;
                rounded *= 5;
            }
            else if (subdivisions > 1)
            {
                subdivisions = 10;
                rounded *= 2;
            }
            else
            {
                subdivisions = 2;
            }

            if (negative)
            {
                rounded = -rounded;
            }

            return rounded;
        }

        /// <summary>
        /// Does nothing unless the view or reference changed. It aims for major ticks at least
        /// about 50 pixels apart. With scale 2 the raw step is 25, which RoundStep turns into 50,
        /// so ticks are 100 pixels apart.
        /// </summary>
        public virtual void UpdateTicks()
        {
            if (!ticksDirty)
            {
                return;
            }

            ticksDirty = false;
            ticks.Clear();
            int subdivisions = 0;
            tickStep = Math.Abs(50 / scale);
            tickStep = RoundStep(tickStep, out subdivisions);
            // Ticks are built in reference-relative values. Each position adds the reference back
            // before mapping to pixels.
            double low = minimum - reference;
            double high = maximum - reference;
            // Starts at the multiple of the step at or below the lower end. The count ceil(span /
            // step) + 1 continues from there. For low 3, high 17 and step 5, majors fall at 0, 5,
            // 10 and 15, and the last group of minors runs past 17. Positions may therefore lie
            // outside 0..pixelLength.
            double value = Math.Floor(low / tickStep) * tickStep;
            for (int count = (int)Math.Ceiling((high - low) / tickStep) + 1, i = 0; i < count; i++)
            {
                Tick major = default(Tick);
                major.Value = value;
                major.Position = ValueToPixel(value + reference);
                major.Length = majorTickLength;
                major.Label = FormatValueAtResolution(value);
                major.IsMajor = true;
                major.IsLabeled = true;
                major.IsZero = Math.Abs(major.Value) < tickStep / subdivisions;
                ticks.Add(major);
                if (subdivisions > 1)
                {
                    double minorValue = major.Value;
                    double minorStep = tickStep / subdivisions;
                    for (int j = 1; j < subdivisions; j++)
                    {
                        minorValue += minorStep;
                        Tick minor = default(Tick);
                        minor.IsMajor = false;
                        minor.IsLabeled = false;
                        minor.Value = minorValue;
                        minor.Position = ValueToPixel(minorValue + reference);
                        minor.Length = minorTickLength;
                        // The middle minor tick is drawn two pixels longer. With 2 subdivisions,
                        // the only minor tick is that middle one.
                        if (j * 2 == subdivisions)
                        {
                            minor.Length += 2;
                        }

                        minor.Label = string.Empty;
                        ticks.Add(minor);
                    }
                }

                value += tickStep;
            }
        }

        public double GetReference()
        {
            return reference;
        }

        /// <summary>
        /// An equal value returns before the validity check. An invalid value throws. Otherwise the
        /// ticks are marked dirty so their offsets and labels are rebuilt.
        /// </summary>
        public void SetReference(double value)
        {
            if (reference == value)
            {
                return;
            }

            if (!IsValid(value))
            {
                string message = ee.avx(1454605189);
                throw new ArgumentOutOfRangeException(ee.avx(1454604329), value, message);
            }

            reference = value;
            ticksDirty = true;
        }

        public int GetMajorTickLength()
        {
            return majorTickLength;
        }

        /// <summary>
        /// Negative lengths are ignored here and in SetMinorTickLength.
        /// </summary>
        public void SetMajorTickLength(int value)
        {
            if (value >= 0)
            {
                majorTickLength = value;
            }
        }

        public int GetMinorTickLength()
        {
            return minorTickLength;
        }

        public void SetMinorTickLength(int value)
        {
            if (value >= 0)
            {
                minorTickLength = value;
            }
        }

        /// <summary>
        /// The floor for resolution, matching the nine decimal digits kept by SetResolution.
        /// </summary>
        public static double GetMinResolution()
        {
            return 1e-09;
        }

        public static int GetResolutionDigits()
        {
            return 9;
        }

        public virtual double GetResolution()
        {
            return resolution;
        }

        /// <summary>
        /// Values outside 0..1 are ignored. Others are raised to at least 1e-9 and rounded to nine
        /// decimals, so 0.1234567891234 becomes 0.123456789 and 4e-10 becomes 1e-9.
        /// </summary>
        public virtual void SetResolution(double value)
        {
            if (value < 0 || value > 1)
            {
                return;
            }

            resolution = Math.Max(value, GetMinResolution());
            resolution = Math.Round(resolution, GetResolutionDigits());
        }

        public bool GetCustomFlag()
        {
            return customFlag;
        }

        public string GetPrefixText()
        {
            return prefixText;
        }

        public string GetSuffixText()
        {
            return suffixText;
        }

        /// <summary>
        /// Uses the value per pixel, rounded down to a power of ten, as precision. At scale 3 that
        /// is 0.333, which becomes 0.1, so labels show one decimal.
        /// </summary>
        public virtual string FormatValue(double value)
        {
            double precision = GetValuePerPixel(value);
            precision = Math.Pow(10, Math.Floor(Math.Log10(precision)));
            return FormatValue(value, precision);
        }

        public virtual string FormatValueAtResolution(double value)
        {
            return FormatValue(value, resolution);
        }

        /// <summary>
        /// Infinity and NaN are returned as their own text. A bad precision becomes 1 and a
        /// negative one is made positive. A precision below 1 rounds to decimal places: 0.05 gives
        /// floor(log10) = -2, so 2 places. A precision of 1 or more rounds to a multiple of it:
        /// 1234 at 100 becomes 1200, which then takes the 1000 prefix and prints as 1.2. A value
        /// under half the precision, or smaller than every threshold, returns one shared constant.
        /// The number text uses the current culture.
        /// </summary>
        public virtual string FormatValue(double value, double precision)
        {
            if (double.IsInfinity(value) || double.IsNaN(value))
            {
                return value.ToString();
            }

            if (double.IsNaN(precision) || double.IsInfinity(precision))
            {
                precision = 1;
            }

            if (precision < 0)
            {
                precision = -precision;
            }

            bool negative = value < 0;
            if (negative)
            {
                value = -value;
            }

            int digits = 0;
            double rounded = 0;
            if (precision < 1)
            {
                digits = Math.Max(0, -(int)Math.Floor(Math.Log10(precision)));
                rounded = Math.Round(value, digits);
            }
            else
            {
                rounded = Math.Round(value / precision) * precision;
            }

            if (Math.Abs(rounded) < precision / 2)
            {
                return ee.avx(1454604351);
            }

            for (int i = 0; i < 9; i++)
            {
                if ((prefixFactors[i] >= 1 && prefixThresholds[i] <= rounded) || (prefixFactors[i] < 1 && prefixThresholds[i] < rounded))
                {
                    return (negative ? ee.avx(1454604487) : string.Empty) + (rounded / prefixFactors[i]).ToString() + unitPrefixes[i];
                }
            }

            return ee.avx(1454604351);
        }

        /// <summary>
        /// Trims a constant character set, then strips the first non-empty prefix in table order
        /// that ends the text and applies its factor. Commas become points before an
        /// invariant-culture parse. A comma form of 1.5 followed by the 1000 prefix yields 1500. A
        /// failed parse returns false with NaN.
        /// </summary>
        public virtual bool TryParseValue(string text, out double value)
        {
            double factor = 1;
            text = text.Trim(ee.avx(1454604495).ToCharArray());
            for (int i = 0; i < unitPrefixes.Length; i++)
            {
                if (unitPrefixes[i].Length != 0 && text.EndsWith(unitPrefixes[i]))
                {
                    // The multiplier comes from the factor table, as in formatting, and the plain
                    // entry is skipped by the length test.
                    factor = prefixFactors[i];
                    text = text.Substring(0, text.Length - unitPrefixes[i].Length);
                    break;
                }
            }

            text = text.Replace(',', '.');
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = double.NaN;
                return false;
            }

            value = value * factor;
            return true;
        }

        /// <summary>
        /// Formats value minus base at the axis resolution.
        /// </summary>
        public virtual string FormatDifference(double value, double baseValue)
        {
            return FormatDifference(value, baseValue, resolution);
        }

        public virtual string FormatDifference(double value, double baseValue, double precision)
        {
            return FormatValue(value - baseValue, precision);
        }

        public IList<cu> GetMarkers()
        {
            return markers.AsReadOnly();
        }

        public virtual cu AddMarker(bm target, string text)
        {
            cu marker = new cu(this, target, text);
            AddMarker(marker);
            return marker;
        }

        public virtual cu AddMarker(bm target)
        {
            cu marker = new cu(this, target);
            AddMarker(marker);
            return marker;
        }

        /// <summary>
        /// A null marker throws. The marker must report this axis through adw(). The added handler
        /// receives the new marker's index, which is always the last position.
        /// </summary>
        public virtual cu AddMarker(cu marker)
        {
            if (marker == null)
            {
                throw new ArgumentNullException(ee.avx(1454604500));
            }

            if (marker.adw() != this)
            {
                throw new ArgumentException(ee.avx(1454604515), ee.avx(1454604500));
            }

            markers.Add(marker);
            if (markerAdded != null)
            {
                markerAdded(markers.Count - 1, marker);
            }

            return marker;
        }

        public void RemoveMarker(cu marker)
        {
            RemoveMarker(marker, false);
        }

        /// <summary>
        /// A marker that belongs to another axis, or is not in the list, is ignored silently.
        /// Dispose passes disposing = true to skip ady(true). The removed handler runs before the
        /// marker's own parameterless method is called.
        /// </summary>
        internal void RemoveMarker(cu marker, bool disposing)
        {
            if (marker == null)
            {
                throw new ArgumentNullException(ee.avx(1454604500));
            }

            if (marker.adw() == this && markers.Contains(marker))
            {
                if (!disposing)
                {
                    marker.ady(true);
                }

                markers.Remove(marker);
                if (markerRemoved != null)
                {
                    markerRemoved(marker);
                }

                marker.__n467074b6bddacfc8922a4a0d();
            }
        }

        public delegate void MarkerAddedHandler(int index, cu marker);
        /// <summary>
        /// Combines the handler into the field without a lock. If another thread changed the field
        /// between the read and CompareExchange, the loop reads it again and retries. The other
        /// three handler methods follow the same pattern.
        /// </summary>
        public void AddMarkerAddedHandler(MarkerAddedHandler handler)
        {
            MarkerAddedHandler current = markerAdded;
            MarkerAddedHandler expected;
            do
            {
                expected = current;
                MarkerAddedHandler combined = (MarkerAddedHandler)Delegate.Combine((Delegate)expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref markerAdded, combined, expected);
            }
            while (current != expected);
        }

        public void RemoveMarkerAddedHandler(MarkerAddedHandler handler)
        {
            MarkerAddedHandler current = markerAdded;
            MarkerAddedHandler expected;
            do
            {
                expected = current;
                MarkerAddedHandler remaining = (MarkerAddedHandler)Delegate.Remove((Delegate)expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref markerAdded, remaining, expected);
            }
            while (current != expected);
        }

        public delegate void MarkerRemovedHandler(cu marker);
        public void AddMarkerRemovedHandler(MarkerRemovedHandler handler)
        {
            MarkerRemovedHandler current = markerRemoved;
            MarkerRemovedHandler expected;
            do
            {
                expected = current;
                MarkerRemovedHandler combined = (MarkerRemovedHandler)Delegate.Combine((Delegate)expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref markerRemoved, combined, expected);
            }
            while (current != expected);
        }

        public void RemoveMarkerRemovedHandler(MarkerRemovedHandler handler)
        {
            MarkerRemovedHandler current = markerRemoved;
            MarkerRemovedHandler expected;
            do
            {
                expected = current;
                MarkerRemovedHandler remaining = (MarkerRemovedHandler)Delegate.Remove((Delegate)expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref markerRemoved, remaining, expected);
            }
            while (current != expected);
        }

        /// <summary>
        /// Refills the eight non-empty entries through dd.ckh, leaving entry 4 empty. It runs at
        /// construction, through the dd registration, and after reading state.
        /// </summary>
        protected virtual void UpdateUnitPrefixes()
        {
            unitPrefixes[0] = dd.ckh(ee.avx(1454604453));
            unitPrefixes[1] = dd.ckh(ee.avx(1454604478));
            unitPrefixes[2] = dd.ckh(ee.avx(1454604627));
            unitPrefixes[3] = dd.ckh(ee.avx(1454604644));
            unitPrefixes[4] = string.Empty;
            unitPrefixes[5] = dd.ckh(ee.avx(1454604665));
            unitPrefixes[6] = dd.ckh(ee.avx(1454604563));
            unitPrefixes[7] = dd.ckh(ee.avx(1454604581));
            unitPrefixes[8] = dd.ckh(ee.avx(1454604606));
        }

        public delegate void IconSizeChangedHandler(Axis axis, Size oldSize, Size newSize);
        /// <summary>
        /// True only when chp of validRange accepts the value. The view and reference setters use
        /// it to reject input.
        /// </summary>
        protected static bool IsValid(double value)
        {
            return validRange.chp(value);
        }

        /// <summary>
        /// Returns 1, the same number the writer puts first and the reader checks.
        /// </summary>
        public virtual int __neb4a3d54ce09954abd087894()
        {
            return 1;
        }

        public virtual int __nab91116e045fbaffb912098a()
        {
            return typeId;
        }

        /// <summary>
        /// Adds up di.ass of the flags, sizes, view and formatting fields, the appearance and
        /// brush, the marker count and each marker's own result. Index, order, sort key, icon, Tag
        /// and graphs are not included. Because the parts are summed, their order does not affect
        /// the total.
        /// </summary>
        public virtual int __ne0f42189b56c9b9866c4d134()
        {
            int hash = di.ass(1);
            hash += di.ass(name);
            hash += di.ass(unit);
            hash += di.ass(caption);
            hash += di.ass(vertical);
            hash += di.ass(ticksDirty);
            hash += di.ass(pixelLength);
            hash += di.ass(margin);
            hash += di.ass(minimum);
            hash += di.ass(maximum);
            hash += di.ass(tickStep);
            hash += di.ass(origin);
            hash += di.ass(scale);
            hash += di.ass(minScale);
            hash += di.ass(maxScale);
            hash += di.ass((q)appearance);
            hash += di.ass(reference);
            hash += di.ass(majorTickLength);
            hash += di.ass(minorTickLength);
            hash += di.ass(resolution);
            hash += di.ass(customFlag);
            hash += di.ass(prefixText);
            hash += di.ass(suffixText);
            hash += di.ass((q)brush);
            hash += di.ass(markers.Count);
            foreach (cu marker in markers)
            {
                hash += marker.__ne0f42189b56c9b9866c4d134();
            }

            return hash;
        }

        /// <summary>
        /// Hands this axis and the writer to di.ass.
        /// </summary>
        public void __nab91116e045fbaffb912098a(BinaryWriter writer)
        {
            di.ass((q)this, writer);
        }

        /// <summary>
        /// The writer's asr must be this axis, or an exception is thrown. It writes 1 first, then
        /// fields in a fixed order that the reader overload must match one for one, ending with the
        /// marker count and each marker.
        /// </summary>
        public virtual void __nab91116e045fbaffb912098a(di writer)
        {
            if (writer.asr != this)
            {
                throw new ArgumentException(ee.avx(1454604755), ee.avx(1454604678));
            }

            ((BinaryWriter)writer).Write(1);
            writer.Write(name);
            writer.Write(unit);
            writer.Write(caption);
            ((BinaryWriter)writer).Write(vertical);
            ((BinaryWriter)writer).Write(ticksDirty);
            ((BinaryWriter)writer).Write(pixelLength);
            ((BinaryWriter)writer).Write(margin);
            ((BinaryWriter)writer).Write(minimum);
            ((BinaryWriter)writer).Write(maximum);
            ((BinaryWriter)writer).Write(tickStep);
            ((BinaryWriter)writer).Write(origin);
            ((BinaryWriter)writer).Write(scale);
            ((BinaryWriter)writer).Write(minScale);
            ((BinaryWriter)writer).Write(maxScale);
            writer.ckz((q)appearance);
            ((BinaryWriter)writer).Write(reference);
            ((BinaryWriter)writer).Write(majorTickLength);
            ((BinaryWriter)writer).Write(minorTickLength);
            ((BinaryWriter)writer).Write(resolution);
            ((BinaryWriter)writer).Write(customFlag);
            writer.Write(prefixText);
            writer.Write(suffixText);
            writer.ckz((q)brush);
            ((BinaryWriter)writer).Write(markers.Count);
            for (int i = 0; i < markers.Count; i++)
            {
                writer.ckz((q)markers[i]);
            }
        }

        /// <summary>
        /// Reads fields only when the leading number is at least 1, in the writer's order. Markers
        /// go through AddMarker, so each must report this axis and fires the added handler. The
        /// prefix table is refreshed at the end in every case.
        /// </summary>
        public virtual void __nab91116e045fbaffb912098a(fg reader)
        {
            if (reader.ReadInt32() >= 1)
            {
                name = reader.ReadString();
                unit = reader.ReadString();
                caption = reader.ReadString();
                vertical = reader.ReadBoolean();
                ticksDirty = reader.ReadBoolean();
                pixelLength = reader.ReadInt32();
                margin = reader.ReadInt32();
                minimum = reader.ReadDouble();
                maximum = reader.ReadDouble();
                tickStep = reader.ReadDouble();
                origin = reader.ReadDouble();
                scale = reader.ReadDouble();
                minScale = reader.ReadDouble();
                maxScale = reader.ReadDouble();
                appearance = reader.ayp<cp>();
                reference = reader.ReadDouble();
                majorTickLength = reader.ReadInt32();
                minorTickLength = reader.ReadInt32();
                resolution = reader.ReadDouble();
                customFlag = reader.ReadBoolean();
                prefixText = reader.ReadString();
                suffixText = reader.ReadString();
                brush = reader.ayp<br>();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    AddMarker(reader.ayp<cu>());
                }
            }

            UpdateUnitPrefixes();
        }

    }
}
