using System;
using System.Diagnostics;
using Libraries;

namespace GraphComponent
{
    /// <summary>
    /// Represents rationed X axis lablel on the graph. The label is stored in the <see cref="XLabelCollection"/>
    /// which is set to X axis of the graph components. 
    /// </summary>
    public class XLabel : IComparable<XLabel>
    {
        /// <summary>
        /// The text.
        /// </summary>
        public readonly string Caption;
        /// <summary>
        /// Left X value of the label.
        /// </summary>
        public readonly double Left;
        /// <summary>
        /// Right X value of the label.
        /// </summary>
        public readonly double Right;

        /// <summary>
        /// Create the label. If_left is greater than right then their values is swapped.
        /// </summary>
        public XLabel(string caption, double left, double right)
        {
            // Debug-only check; release builds accept NaN or infinity.
            Debug.Assert(!left.IsNanOrInfinity() && !right.IsNanOrInfinity());
            Caption = caption;
            // Stored so that Left is never greater than Right.
            Left = Math.Min(left, right);
            Right = Math.Max(left, right);
        }

        /// <summary>
        /// The function is used to produce the special item of the same type where range [left - right] is degenerated to one value.
        /// The item is used as pattern in the BinarySearch algorithm and doesn't contains any text.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static XLabel CreateSearchTemplate(double value)
        {
            return new XLabel(null, value, value);
        }

        /// <summary>
        /// Compare this range with another. Ranges are treated to be equal if they overlap and a case of overlapping is satisfied.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(XLabel other)
        {
            // Overlapping ranges compare as equal. Touching edges do not overlap; for example,
            // [0,5] vs [5,10] gives 1 and -1. The order is consistent only while stored labels
            // never overlap.
            if (Left >= other.Right) return 1;
            if (Right <= other.Left) return -1;
            return 0;
        }
    }
}
