/*
 * A linear map y = x*Multiplier + Offset, applied to single values, rectangles, min/max ranges and
 * collections of samples, with ValueReverse as its inverse. _empty records whether the map is the
 * identity (1, 0), and most rectangle and list methods return at once when it is set. Both
 * property setters and the constructors recompute that flag. When the multiplier is negative the
 * order of values reverses, so min/max pairs and top/bottom edges are swapped to keep min <= max.
 */
using System.Collections.Generic;

namespace Libraries.Signals
{
    public class LinearTransform
    {
        /// <summary>
        /// Defaults are the identity map.
        /// </summary>
        float _multiplier = 1, _offset = 0;
        /// <summary>
        /// Must match the multiplier and offset, because RectTransform and every ListTransform skip
        /// all work while it is true.
        /// </summary>
        bool _empty = true;

        public float Multiplier { get { return _multiplier; } set { _multiplier = value; _empty = _multiplier == 1 && _offset == 0; } }
        public float Offset { get { return _offset; } set { _offset = value; _empty = _multiplier == 1 && _offset == 0; } }
        public bool IsEmpty()
        { return this._empty; }

        public LinearTransform()
        {
            this._empty = true;
            _multiplier = 1; _offset = 0;
        }
        public LinearTransform(float multiplier, float offset)
        {
            _multiplier = multiplier; _offset = offset;
            this._empty = _multiplier == 1 && _offset == 0;
        }

        public float ValueTransform(float val)
        {
            return val * _multiplier + _offset;
        }
        public double ValueTransform(double val)
        {
            return val * _multiplier + _offset;
        }
        /// <summary>
        /// Undoes ValueTransform. Example: multiplier 2, offset 1 maps 3 to 7, and 7 maps back to
        /// (7-1)/2 = 3.
        /// </summary>
        public float ValueReverse(float val)
        {
            return (val - _offset) / _multiplier;
        }
        public double ValueReverse(double val)
        {
            return (val - _offset) / _multiplier;
        }
        /// <summary>
        /// Changes only Top and Bottom; X edges are untouched.
        /// </summary>
        public void RectTransform(ref RectD rect)
        {
            if (_empty) return;
            if (_multiplier >= 0)
            {
                rect.Top = rect.Top * _multiplier + _offset;
                rect.Bottom = rect.Bottom * _multiplier + _offset;
            }
            else
            {
                // Example: multiplier -2, offset 0, Bottom 1, Top 3: the new Top is 1*-2 = -2 and
                // the new Bottom is 3*-2 = -6, so Top stays above Bottom.
                double t = rect.Bottom * _multiplier + _offset;
                rect.Bottom = rect.Top * _multiplier + _offset;
                rect.Top = t;
            }
        }
        /// <summary>
        /// Has no identity shortcut, but an identity map yields the same values anyway. Example:
        /// multiplier -1, offset 10, min 2, max 5 gives min 5, max 8.
        /// </summary>
        public void RangeTransform(ref double minVal, ref double maxVal)
        {
            if (_multiplier >= 0)
            {
                minVal = minVal * _multiplier + _offset;
                maxVal = maxVal * _multiplier + _offset;
            }
            else
            {
                double t = maxVal * _multiplier + _offset;
                maxVal = minVal * _multiplier + _offset;
                minVal = t;
            }
        }
        /// <summary>
        /// The list indexer returns a copy, so each element is rebuilt and written back.
        /// </summary>
        public void ListTransform(List<DataSample> smpl)
        {
            if (_empty) return;
            for (int i = 0; i < smpl.Count; i++)
                smpl[i] = new DataSample(smpl[i].Time, smpl[i].Value * _multiplier + _offset);
        }
        /// <summary>
        /// Array elements are variables, so their fields can be assigned in place.
        /// </summary>
        public void ListTransform(DataSample[] smpl)
        {
            if (_empty) return;
            for (int i = 0; i < smpl.Length; i++)
                smpl[i].Value = smpl[i].Value * _multiplier + _offset;
        }
        /// <summary>
        /// Each element is copied out, transformed and written back; transforming the copy alone
        /// would leave the list unchanged.
        /// </summary>
        public void ListTransform(List<GraphSample> smpl)
        {
            if (_empty) return;
            if (_multiplier >= 0)
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSample s = smpl[i];
                    s.TransformYPos(_multiplier, _offset);
                    smpl[i] = s;
                }
            else
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSample s = smpl[i];
                    s.TransformYNeg(_multiplier, _offset);
                    smpl[i] = s;
                }
        }
        /// <summary>
        /// Same arithmetic as GraphSample.TransformYPos and TransformYNeg, applied directly to
        /// array elements without their sign checks.
        /// </summary>
        public void ListTransform(GraphSample[] smpl)
        {
            if (_empty) return;
            if (_multiplier >= 0)
                for (int i = 0; i < smpl.Length; i++)
                {
                    smpl[i].MinPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MaxPoint.Y = smpl[i].MaxPoint.Y * _multiplier + _offset;
                }
            else
                for (int i = 0; i < smpl.Length; i++)
                {
                    double tX = smpl[i].MaxPoint.X, tY = smpl[i].MaxPoint.Y;
                    smpl[i].MaxPoint.X = smpl[i].MinPoint.X;
                    smpl[i].MaxPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MinPoint.X = tX;
                    smpl[i].MinPoint.Y = tY * _multiplier + _offset;
                }
        }

        /// <summary>
        /// The DataSampleProb constructor takes time, min, average, max, so the else branch passes
        /// the scaled max as the new min. A multiplier of exactly zero also takes that branch.
        /// </summary>
        public void ListTransform(List<DataSampleProb> smpl)
        {
            if (_empty) return;
            if (_multiplier > 0)
                for (int r = 0; r < smpl.Count; r++)
                    smpl[r] = new DataSampleProb(smpl[r].Time,
                        smpl[r].ValueMin * _multiplier + _offset,
                        smpl[r].ValueAverage * _multiplier + _offset,
                        smpl[r].ValueMax * _multiplier + _offset);
            else
                for (int r = 0; r < smpl.Count; r++)
                    smpl[r] = new DataSampleProb(smpl[r].Time,
                        smpl[r].ValueMax * _multiplier + _offset,
                        smpl[r].ValueAverage * _multiplier + _offset,
                        smpl[r].ValueMin * _multiplier + _offset);
        }
        public void ListTransform(DataSampleProb[] smpl)
        {
            if (_empty) return;
            if (_multiplier > 0)
                for (int r = 0; r < smpl.Length; r++)
                {
                    smpl[r].ValueMin = smpl[r].ValueMin * _multiplier + _offset;
                    smpl[r].ValueAverage = smpl[r].ValueAverage * _multiplier + _offset;
                    smpl[r].ValueMax = smpl[r].ValueMax * _multiplier + _offset;
                }
            else
                for (int r = 0; r < smpl.Length; r++)
                {
                    // The new max comes from the old min and is saved before ValueMin is
                    // overwritten.
                    float t = smpl[r].ValueMin * _multiplier + _offset;
                    smpl[r].ValueMin = smpl[r].ValueMax * _multiplier + _offset;
                    smpl[r].ValueAverage = smpl[r].ValueAverage * _multiplier + _offset;
                    smpl[r].ValueMax = t;
                }
        }
        /// <summary>
        /// Same copy-out and write-back as the GraphSample list overload, but the sample's own
        /// methods also map Average.
        /// </summary>
        public void ListTransform(List<GraphSampleProb> smpl)
        {
            if (_empty) return;
            if (_multiplier >= 0)
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSampleProb s = smpl[i];
                    s.TransformYPos(_multiplier, _offset);
                    smpl[i] = s;
                }
            else
                for (int i = 0; i < smpl.Count; i++)
                {
                    GraphSampleProb s = smpl[i];
                    s.TransformYNeg(_multiplier, _offset);
                    smpl[i] = s;
                }
        }
        /// <summary>
        /// Mirrors GraphSampleProb.TransformYPos and TransformYNeg on array elements in place,
        /// average included.
        /// </summary>
        public void ListTransform(GraphSampleProb[] smpl)
        {
            if (_empty) return;
            if (_multiplier >= 0)
                for (int i = 0; i < smpl.Length; i++)
                {
                    smpl[i].MinPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MaxPoint.Y = smpl[i].MaxPoint.Y * _multiplier + _offset;
                    smpl[i].Average = smpl[i].Average * _multiplier + _offset;
                }
            else
                for (int i = 0; i < smpl.Length; i++)
                {
                    double tX = smpl[i].MaxPoint.X, tY = smpl[i].MaxPoint.Y;
                    smpl[i].MaxPoint.X = smpl[i].MinPoint.X;
                    smpl[i].MaxPoint.Y = smpl[i].MinPoint.Y * _multiplier + _offset;
                    smpl[i].MinPoint.X = tX;
                    smpl[i].MinPoint.Y = tY * _multiplier + _offset;
                    smpl[i].Average = smpl[i].Average * _multiplier + _offset;
                }
        }
    }
}
