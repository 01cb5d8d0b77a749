using System;
using System.Collections;
using System.Collections.Generic;
using Libraries;
using Libraries.Signals;
using Libraries.Themes;

namespace GraphComponent
{
    /// <summary>
    /// The collection of labels. 
    /// </summary>
    public class XLabelCollection : ICollection<XLabel>, IXLabelSource, ICloneable
    {
        /// <summary>
        /// Sorted and non-overlapping. Add enforces this, but the constructor's AddRange does not,
        /// so labels passed there must already be sorted and disjoint.
        /// </summary>
        private readonly List<XLabel> _items = new List<XLabel>();

        /// <summary>
        /// Create the new collection with the same elements as in the labels parameter list
        /// </summary>
        public XLabelCollection(IEnumerable<XLabel> labels = null)
        {
            if (labels != null)
                _items.AddRange(labels);
        }

        #region IXLabelSource members

        RangeD IXLabelSource.GetXAxisLabelsRange()
        {
            // Relies on the sort order: the first label's Left and the last label's Right. Null
            // when empty.
            return _items.Count != 0 ? new RangeD(_items[0].Left, _items[_items.Count - 1].Right) : null;
        }

        /// <summary>
        /// Extracts and converts labels from this collection to the array with the pixelated values
        /// </summary>
        XLabelPixelated[] IXLabelSource.GetXAxisLabels(Axis xAxis, Theme theme, AbortFlag asyncAbort)
        {
            if (_items.Count == 0)
                return Empty;
            var labels = new List<XLabelPixelated>(xAxis.Length + 1);
            var templ = XLabel.CreateSearchTemplate(xAxis.MinValue);
            // A hit means MinValue lies inside a label. Otherwise the complement gives the first
            // label to the right of it.
            int iRange = _items.BinarySearch(templ); // Find the item which overlaps xAxis.MinValue or is closer to it
            if (iRange < 0)
                iRange = ~iRange;
            int lastRight = int.MinValue;
            for (; iRange < _items.Count; iRange++)
            {
                var lr = _items[iRange];
                if (lr.Right < xAxis.MinValue)
                    continue; // Right edge of the label is located on the left to xAxis.MinValue
                if (lr.Left > xAxis.MaxValue)
                    break; // Left edge of the label is located on the right to xAxis.MaxValue
                var left = (int)Math.Floor(xAxis.ValueToScreenSaturated(lr.Left));
                var right = (int)Math.Floor(xAxis.ValueToScreenSaturated(lr.Right));
                // Skip range if it is a zero-length and is on the same pixel with previous one
                if (right != left || left > lastRight)
                    labels.Add(new XLabelPixelated(lr.Caption, left, right));
                lastRight = left;
            }
            return labels.ToArray();
        }

        /// <summary>
        /// Element height is 1 row
        /// </summary>
        public int RowCount
        {
            get { return 1; }
        }
        #endregion

        #region ICollection<XLabel> members

        /// <summary>
        /// IEnumerable implementation
        /// </summary>
        public IEnumerator<XLabel> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        /// <summary>
        /// IEnumerable implementation
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        /// <summary>
        /// Add label into the collection. If label is intersected with one of the items in the collection
        /// the InvalidOperationException is thrown.
        /// </summary>
        /// <param name="item">Label</param>
        public void Add(XLabel item)
        {
            // Find the position in sorted collection and check the overlap
            int iItem = _items.BinarySearch(item);
            if (iItem < 0)
            {
                _items.Insert(~iItem, item);
                return;
            }
            // Only overlapping labels throw; labels that merely touch are accepted.
            throw new InvalidOperationException("Added X-axis label overlaps another one.");
        }

        /// <summary>
        /// Empty the collection
        /// </summary>
        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>
        /// Check if the collection is contained. 
        /// </summary>
        public bool Contains(XLabel item)
        {
            // XLabel does not override Equals, so Contains and Remove match only the same
            // instance, not an equal range.
            return _items.Contains(item);
        }

        /// <summary>
        /// Copy elements to sequental array. 
        /// </summary>
        public void CopyTo(XLabel[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Remove the label from the collection. If the label is equal to one of items in collection by
        /// IComparable&lt;<see cref="XLabel"/>&gt; it will unconditionally removed.
        /// </summary>
        public bool Remove(XLabel item)
        {
            return _items.Remove(item);
        }

        /// <summary>
        /// Number of labels in the collection
        /// </summary>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Return copy of this collection
        /// </summary>
        public object Clone()
        {
            // Shallow copy. The labels are shared, and their fields are readonly.
            return new XLabelCollection(_items);
        }

        #endregion

        /// <summary>Empty label collection</summary>
        public static readonly XLabelPixelated[] Empty = new XLabelPixelated[0];
    }
}
