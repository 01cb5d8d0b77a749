/*
 * Keeps samples in _data ordered by time, together with a bounding rectangle _dataRect (Left/Right
 * for the time span, Top/Bottom for the value range), and edits both under lock(this). The add
 * methods merge new samples into that order. The internal editing methods move, update, insert and
 * remove points, and when an UndoStack is given they push an undo operation before changing the
 * list. Bounds are widened cheaply where possible and rescanned over all values only when a
 * changed or removed sample held the top or bottom. FindPointByX's binary search underlies most
 * lookups, and GetGraphData reduces the samples to about one entry per screen column for drawing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Libraries.Serialization;
using Libraries;
using Libraries.Signals;
using GraphComponent.Editor.Undo;

namespace GraphComponent.Signals
{
    public class SignalSimpleSorted : SignalSimple, IDataSource
    {
        /// <summary>
        /// Adds one sample at its time position. A sample whose time already exists is ignored, and
        /// a discontinuity never becomes the first sample.
        /// </summary>
        public override void AddSample(DataSample data)
        {
            if (_disposed)
                return;
            if (!Check.Valid(data.Time))
                return;
            lock (this)
            {
                if (_data.Count == 0)
                {
                    if (data.IsDiscontinuity)
                        return;

                    _data.Add(data);
                    _dataRect.Left = _dataRect.Right = data.Time;
                    _dataRect.Top = _dataRect.Bottom = data.Value;
                }
                else
                {
                    // BinarySearch gives the index of an existing time, or else the complement of
                    // the insertion point; e.g. times [1,5] and new time 3 give ~1, so ind becomes
                    // 1.
                    int ind = _data.BinarySearch(data, DataSample.TimeCompare);
                    if (ind >= 0)
                        return;

                    ind = ~ind;
                    if (ind == 0 && data.IsDiscontinuity)
                        return;

                    _data.Insert(ind, data);
                    _dataRect.Union(new PointD(data.Time, data.Value));
                }
            }
            _DataChanged();
        }
        /// <summary>
        /// Merges a batch into the sorted list. The caller's list is changed in place: samples with
        /// invalid times are removed, and the rest are sorted by time only when needed.
        /// </summary>
        public override void AddSamples(List<DataSample> data)
        {
            if (_disposed)
                return;
            bool b_unsorted = false;
            bool prev_exist = false;
            // Walking backwards keeps RemoveAt from shifting unvisited indices, so data[i + 1] is
            // always the next kept sample; one descending pair marks the batch as unsorted.
            for (int i = data.Count; i-- > 0; )
            {
                if (!Check.Valid(data[i].Time))
                {
                    data.RemoveAt(i);
                    continue;
                }
                if (prev_exist && !b_unsorted && data[i].Time > data[i + 1].Time)
                    b_unsorted = true;
                prev_exist = true;
            }
            if (b_unsorted)
                data.Sort(DataSample.TimeCompare);
            if (data.Count == 0)
                return;

            lock (this)
            {
                if (_data.Count == 0)
                {
                    // The batch is passed by ref so the helper can change it; a false result ends
                    // the add with nothing stored.
                    if (!_CheckInvalidLeadingSamples(ref data))
                        return;

                    _data.AddRange(data);
                    _dataRect.Left = _data[0].Time;
                    _dataRect.Right = _data[_data.Count - 1].Time;
                    // Top and Bottom start from one value, and the loop after the branches widens
                    // them over the whole batch.
                    _dataRect.Top = _dataRect.Bottom = data[0].Value;
                }
                else if (data[data.Count - 1].Time < _data[0].Time)
                {
                    // The whole batch lies before the existing first sample, so it gets the same
                    // leading check as a batch for an empty list and is prepended.
                    if (!_CheckInvalidLeadingSamples(ref data))
                        return;

                    _data.InsertRange(0, data);
                    _dataRect.Left = data[0].Time;
                }
                else if (_data[_data.Count - 1].Time < data[0].Time)
                {
                    // The whole batch lies after the existing last sample and is appended; its
                    // first sample does not become the list's first, so no leading check is made.
                    _data.AddRange(data);
                    _dataRect.Right = data[data.Count - 1].Time;
                }
                else
                {
                    // For an overlapping batch that starts earlier, leading discontinuities that
                    // come before the existing first sample are dropped; if that leaves nothing,
                    // the add stops.
                    if (data[0].Time < _data[0].Time)
                    {
                        int ind = data.BinarySearch(_data[0], DataSample.TimeCompare);
                        if (ind < 0)
                            ind = ~ind;
                        if (ind > data.Count)
                            ind = data.Count;
                        int rm_cnt = 0;
                        while (rm_cnt < ind && data[rm_cnt].IsDiscontinuity)
                            rm_cnt++;
                        if (rm_cnt == data.Count)
                            return;
                        if (rm_cnt > 0)
                            data.RemoveRange(0, rm_cnt);
                    }

                    // Two-way merge into a new list. On equal times the existing sample goes first
                    // and both are kept.
                    int i_old = 0;
                    int i_new = 0;
                    List<DataSample> ptsTmp = new List<DataSample>(_data.Count + data.Count);
                    while (true)
                    {
                        if (i_old >= _data.Count)
                        {
                            while (i_new < data.Count)
                                ptsTmp.Add(data[i_new++]);
                            break;
                        }
                        if (i_new >= data.Count)
                        {
                            while (i_old < _data.Count)
                                ptsTmp.Add(_data[i_old++]);
                            break;
                        }

                        if (_data[i_old].Time <= data[i_new].Time)
                            ptsTmp.Add(_data[i_old++]);
                        else
                            ptsTmp.Add(data[i_new++]);
                    }
                    _data.Clear();
                    _data.AddRange(ptsTmp);
                }

                // Only the added non-discontinuity values widen Top and Bottom; Left and Right are
                // then taken from the ends of the merged list.
                foreach (DataSample d in data)
                    if (!d.IsDiscontinuity)
                    {
                        if (_dataRect.Bottom > d.Value)
                            _dataRect.Bottom = d.Value;
                        else if (_dataRect.Top < d.Value)
                            _dataRect.Top = d.Value;
                    }
                _dataRect.Left = _data[0].Time;
                _dataRect.Right = _data[_data.Count - 1].Time;
            }
            _DataChanged();
        }

        /// <summary>
        /// Moves the sample at exactly oldTime to newTime and keeps its value. Returns false when
        /// no sample has exactly oldTime; equal times succeed with no change.
        /// </summary>
        internal bool MovePoint(double oldTime, double newTime, UndoStack undoCollector)
        {
            lock (this)
            {
                if (oldTime == newTime)
                    return true;

                // FindPointByX yields an exact index or an insertion point, so the time is
                // compared again to confirm a hit.
                int iOld = (int)FindPointByX(oldTime);
                if (iOld < 0 || iOld >= _data.Count)
                    return false;
                if (_data[iOld].Time != oldTime)
                    return false;

                int iNew = (int)FindPointByX(newTime);

                if (iNew >= 0 && iNew < _data.Count && _data[iNew].Time == newTime)
                {
                    // Такая точка уже существует. Границы данных могут пересчитаться и расплыться
                    bool b_recalcBounds = _data[iNew].Value == _dataRect.Top ||
                        _data[iNew].Value == _dataRect.Bottom;

                    // The target time is already taken: the moved value overwrites that sample and
                    // the old sample is removed, so the count drops by one. Undo records the
                    // overwrite, then the old time's change to NaN.
                    float fVal = _data[iOld].Value;
                    if (undoCollector != null)
                    {
                        undoCollector.Add(new UndoOperation_ValueChange(
                            this,
                            newTime,
                            _data[iNew].Value,
                            fVal));

                        undoCollector.Add(new UndoOperation_ValueChange(
                            this,
                            oldTime,
                            fVal,
                            float.NaN));
                    }
                    _data[iNew] = new DataSample(newTime, fVal);
                    _data.RemoveAt(iOld);

                    _dataRect.Left = _data[0].Time;
                    _dataRect.Right = _data[_data.Count - 1].Time;
                    // The overwritten value may have held the top or bottom, so the value range is
                    // rescanned from the first sample.
                    if (b_recalcBounds)
                    {
                        _dataRect.Top = _dataRect.Bottom = _data[0].Value;
                        foreach (DataSample d in _data)
                            if (d.Value > _dataRect.Top)
                                _dataRect.Top = d.Value;
                            else if (d.Value < _dataRect.Bottom)
                                _dataRect.Bottom = d.Value;
                    }

                    _DataChanged();
                    return true;
                }

                // The target time is free: undo records the value leaving oldTime (to NaN) and
                // arriving at newTime (from NaN).
                float value = _data[iOld].Value;
                if (undoCollector != null)
                {
                    undoCollector.Add(new UndoOperation_ValueChange(
                        this,
                        oldTime,
                        value,
                        float.NaN));

                    undoCollector.Add(new UndoOperation_ValueChange(
                        this,
                        newTime,
                        float.NaN,
                        value));
                }

                // An insertion point of iOld or iOld + 1 means no other sample lies between the
                // two times, so the sample is replaced in place; e.g. times [1,3,5], moving 3 to 4
                // gives iNew = 2 and yields [1,4,5].
                if (iNew == iOld || iNew == iOld + 1)
                {
                    _data[iOld] = new DataSample(newTime, value);
                    if (iOld == 0)
                        _dataRect.Left = newTime;
                    if (iOld == _data.Count - 1)
                        _dataRect.Right = newTime;
                    _DataChanged();
                    return true;
                }

                // Otherwise the sample is removed and reinserted, and the removal shifts later
                // indices down by one. E.g. [1,3,5,7], moving 3 to 6: iNew = 3, removal gives
                // [1,5,7] and iNew = 2, so the result is [1,5,6,7].
                _data.RemoveAt(iOld);
                if (iNew > iOld)
                    iNew--;
                _data.Insert(iNew, new DataSample(newTime, value));

                _dataRect.Left = _data[0].Time;
                _dataRect.Right = _data[_data.Count - 1].Time;
                _DataChanged();
                return true;
            }
        }
        /// <summary>
        /// Shifts every sample with time in [minTime, maxTime] by shift, after removing samples
        /// that lie in the shifted span but not in the moving block. A zero-width range, a zero
        /// shift or a range with no samples changes nothing and returns true.
        /// </summary>
        internal bool MovePoints(double minTime, double maxTime, double shift, UndoStack undoStack)
        {
            lock (this)
            {
                if (minTime == maxTime || shift == 0)
                    return true;
                int i0, i1;
                if (!TryGetIndexRange(minTime, maxTime, out i0, out i1))
                    return true;
                int j0, j1;
                if (TryGetIndexRange(minTime + shift, maxTime + shift, out j0, out j1))
                {
                    // Destination indices inside the moving block are pushed just outside it, so
                    // the block never removes its own samples. E.g. times 0..5, range [1,2], shift
                    // 1: destination [2,3] gives j0 = 2, moved to 3, so only time 3 is removed.
                    if (i0 <= j0 && j0 <= i1)
                        j0 = Math.Min(i1 + 1, _data.Count - 1);
                    if (i0 <= j1 && j1 <= i1)
                        j1 = Math.Max(i0 - 1, 0);
                    if (j0 <= j1)
                        RemoveSamples(j0, j1 - j0 + 1, undoStack);
                }
                // The removal shifted indices, so the source range is looked up again.
                if (!TryGetIndexRange(minTime, maxTime, out i0, out i1))
                    return true;

                for (int i = i0; i <= i1; i++)
                {
                    DataSample pt = _data[i];
                    _data[i] = new DataSample(pt.Time + shift, pt.Value);
                }
                if (undoStack != null)
                    undoStack.Add(new UndoOperation_MovePoints(this, minTime, maxTime, shift));

                _dataRect.Left = _data[0].Time;
                _dataRect.Right = _data[_data.Count - 1].Time;
                _DataChanged();
                return true;
            }
        }
        /// <summary>
        /// Sets the value of the sample at exactly the given time; returns false when there is
        /// none.
        /// </summary>
        internal bool UpdatePoint(double time, float newValue, UndoStack undoCollector)
        {
            lock (this)
            {
                int iTime = (int)FindPointByX(time);
                if (iTime < 0 || iTime >= _data.Count)
                    return false;
                if (_data[iTime].Time != time)
                    return false;

                return UpdatePoint(iTime, newValue, undoCollector);
            }
        }
        /// <summary>
        /// index must be a valid position in _data; it is not range-checked here.
        /// </summary>
        internal bool UpdatePoint(int index, float newValue, UndoStack undoCollector)
        {
            lock (this)
            {
                if (Single.IsInfinity(newValue))
                    newValue = Single.NaN;

                bool b_recalcBounds = false;

                // If the old value held Top or Bottom, a new value beyond that bound just moves
                // it, while a value back inside forces a rescan. E.g. with bounds 0..10, setting
                // the sample at 10 to 12 makes Top 12, but setting it to 4 triggers the rescan.
                if (!_data[index].IsDiscontinuity)
                {
                    if (_data[index].Value == _dataRect.Top)
                        if (newValue >= _dataRect.Top)
                            _dataRect.Top = newValue;
                        else
                            b_recalcBounds = true;

                    if (_data[index].Value == _dataRect.Bottom)
                        if (newValue <= _dataRect.Bottom)
                            _dataRect.Bottom = newValue;
                        else
                            b_recalcBounds = true;
                }
                if (!Single.IsNaN(newValue))
                {
                    if (newValue > _dataRect.Top)
                        _dataRect.Top = newValue;
                    else if (newValue < _dataRect.Bottom)
                        _dataRect.Bottom = newValue;
                }

                // Undo is recorded before the overwrite, so it holds the old value.
                if (undoCollector != null)
                    undoCollector.Add(new UndoOperation_ValueChange(
                        this,
                        _data[index].Time,
                        _data[index].Value,
                        newValue));

                _data[index] = new DataSample(
                    _data[index].Time,
                    newValue);

                if (b_recalcBounds)
                {
                    // A NaN seed is replaced by the next value, since no comparison with NaN is true.
                    _dataRect.Top = _dataRect.Bottom = _data[0].Value;
                    foreach (DataSample d in _data)
                        if (double.IsNaN(_dataRect.Top))
                            _dataRect.Top = _dataRect.Bottom = d.Value;
                        else if (d.Value > _dataRect.Top)
                            _dataRect.Top = d.Value;
                        else if (d.Value < _dataRect.Bottom)
                            _dataRect.Bottom = d.Value;
                }
            }
            _DataChanged();
            return true;
        }
        /// <summary>
        /// Inserts a sample at its time position. If a sample with the same time exists,
        /// UpdatePoint changes its value instead.
        /// </summary>
        internal bool InsertPoint(DataSample pt, UndoStack undoStack)
        {
            lock (this)
            {
                int iMove = (int)FindPointByX(pt.Time);
                if (iMove < _data.Count && _data[iMove].Time == pt.Time)
                    return UpdatePoint(iMove, pt.Value, undoStack);
                // A new point is recorded as a change from NaN.
                if (undoStack != null)
                    undoStack.Add(new UndoOperation_ValueChange(this, pt.Time, Single.NaN, pt.Value));
                _data.Insert(iMove, pt);
                // With more than one sample the bounds already exist and are only widened; a first
                // sample sets all four edges to itself.
                if (_data.Count > 1)
                {
                    if (pt.Value > _dataRect.Top)
                        _dataRect.Top = pt.Value;
                    else if (pt.Value < _dataRect.Bottom)
                        _dataRect.Bottom = pt.Value;
                    if (pt.Time < _dataRect.Left)
                        _dataRect.Left = pt.Time;
                    if (pt.Time > _dataRect.Right)
                        _dataRect.Right = pt.Time;
                }
                else
                {
                    _dataRect.Top = pt.Value;
                    _dataRect.Bottom = pt.Value;
                    _dataRect.Left = pt.Time;
                    _dataRect.Right = pt.Time;
                }
            }
            _DataChanged();
            return true;
        }
        /// <summary>
        /// Inserts a block in one piece. The block must have no NaN times, be strictly increasing
        /// and fit wholly into one gap between existing samples; otherwise nothing changes and
        /// false is returned.
        /// </summary>
        internal bool InsertSamples(List<DataSample> points, UndoStack undoStack)
        {
            if (points == null || points.Count == 0)
                return false;
            if (Double.IsNaN(points[0].Time))
                return false;
            for (int i = 1; i < points.Count; i++)
            {
                if (Double.IsNaN(points[i].Time))
                    return false;
                if (points[i - 1].Time >= points[i].Time)
                    return false;
            }

            lock (this)
            {
                int iTime = (int)FindPointByX(points[0].Time);
                if (iTime < _data.Count)
                {
                    // E.g. existing times [0,10] and points [3,5,7]: iTime = 1, 0 < 3 and 7 < 10,
                    // so the block is inserted. Points [3,12] fail because 12 >= 10, and an exact
                    // match on the first point fails the second test.
                    if (iTime > 0 && _data[iTime - 1].Time >= points[0].Time)
                        return false;
                    if (points[points.Count - 1].Time >= _data[iTime].Time)
                        return false;
                }

                if (undoStack != null)
                    undoStack.Add(new UndoOperation_PartChange(this, iTime, null, points));

                _data.InsertRange(iTime, points);
                // Left or Right change only when the block lands at an end; Top and Bottom are
                // seeded from the block when the list was empty.
                if (iTime == 0)
                    _dataRect.Left = points[0].Time;
                if (iTime + points.Count == _data.Count)
                    _dataRect.Right = points[points.Count - 1].Time;
                if (_data.Count == points.Count)
                    _dataRect.Top = _dataRect.Bottom = points[0].Value;
                foreach (DataSample d in points)
                    if (d.Value > _dataRect.Top)
                        _dataRect.Top = d.Value;
                    else if (d.Value < _dataRect.Bottom)
                        _dataRect.Bottom = d.Value;
            }
            _DataChanged();
            return true;
        }

        // возвращает количество удалённых точек
        internal long RemoveSample(int index, UndoStack undoStack)
        {
            return RemoveSamples(index, 1, undoStack);
        }
        /// <summary>
        /// Removes the sample at exactly the given time; returns 0 when there is none.
        /// </summary>
        internal long RemoveSample(double time, UndoStack undoStack)
        {
            lock (this)
            {
                int iTime = (int)FindPointByX(time);
                if (iTime < 0 || iTime >= _data.Count)
                    return 0;
                if (_data[iTime].Time != time)
                    return 0;
                return RemoveSamples(iTime, 1, undoStack);
            }
        }
        /// <summary>
        /// Removes samples with time in [minTime, maxTime], with maxTime made inclusive by stepping
        /// past an exact match. E.g. times [1,2,3,4] and range [2,3]: index = 1 and indexEnd goes
        /// from 2 to 3, so two samples go.
        /// </summary>
        internal long RemoveSamples(double minTime, double maxTime, UndoStack undoStack)
        {
            lock (this)
            {
                int index = (int)FindPointByX(minTime);
                int indexEnd = (int)FindPointByX(maxTime);
                if (indexEnd < _data.Count && _data[indexEnd].Time == maxTime)
                    indexEnd++;

                int count = indexEnd - index;

                if (count <= 0)
                    return 0;

                return RemoveSamples(index, count, undoStack);
            }
        }
        /// <summary>
        /// Clips the span to the list before removing: index -2 with count 5 becomes index 0 with
        /// count 3, and a span past the end is cut at the last sample.
        /// </summary>
        internal long RemoveSamples(int index, int count, UndoStack undoStack)
        {
            if (index < 0)
            {
                count += index;
                index = 0;
            }
            if (count <= 0)
                return 0;

            int rv;

            lock (this)
            {
                if (index + count > _data.Count)
                {
                    count = _data.Count - index;
                    if (count <= 0)
                        return 0;
                }

                // Removing every sample puts the whole list in undo and resets the bounds to an
                // empty rectangle at the origin.
                if (_data.Count == count)
                {
                    if (undoStack != null)
                        undoStack.Add(new UndoOperation_EntireChange(this, _data, null));
                    rv = _data.Count;
                    _data.Clear();
                    _dataRect = new RectD(0, 0, 0, 0);
                }
                else
                {
                    // The sample next to the removed span becomes the new time edge.
                    if (index == 0)
                        _dataRect.Left = _data[count].Time;
                    else if (index + count == _data.Count)
                        _dataRect.Right = _data[_data.Count - 1 - count].Time;

                    // Values are rescanned when at least half the samples go, or when any removed
                    // value equals Top or Bottom; otherwise the bounds stay valid.
                    bool b_recalcMinMax = false;
                    if (count * 2 >= _data.Count)
                        b_recalcMinMax = true;
                    else
                        for (int i = index; i < index + count; i++)
                            if (_data[i].Value == _dataRect.Top || _data[i].Value == _dataRect.Bottom)
                            {
                                b_recalcMinMax = true;
                                break;
                            }

                    // GetRange copies the removed samples for undo before they are removed.
                    if (undoStack != null)
                        undoStack.Add(new UndoOperation_PartChange(
                            this,
                            index,
                            _data.GetRange(index, count),
                            null));

                    _data.RemoveRange(index, count);
                    rv = count;

                    if (b_recalcMinMax)
                    {
                        _dataRect.Top = _dataRect.Bottom = _data[0].Value;
                        foreach (DataSample d in _data)
                            if (d.Value > _dataRect.Top)
                                _dataRect.Top = d.Value;
                            else if (d.Value < _dataRect.Bottom)
                                _dataRect.Bottom = d.Value;
                    }
                }
            }

            if (rv > 0)
                _DataChanged();
            return rv;
        }
        /// <summary>
        /// Removes all samples; raiseDataChanged lets the caller hold back the notification. An
        /// empty list records no undo.
        /// </summary>
        internal void Clear(bool raiseDataChanged, UndoStack undoStack)
        {
            if (_disposed)
                return;

            lock (this)
            {
                if (_data.Count == 0)
                    return;

                if (undoStack != null)
                    undoStack.Add(new UndoOperation_EntireChange(this, _data, null));

                _data.Clear();
                _dataRect = new RectD(0, 0, 0, 0);
            }
            if (raiseDataChanged)
                _DataChanged();
        }
        /// <summary>
        /// Returns the index of the sample with exactly time x, or else the index of the first
        /// later sample, which can equal the count. E.g. times [1,3,5]: x = 3 gives 1, x = 4 gives
        /// 2, x = 9 gives 3.
        /// </summary>
        public override long FindPointByX(double x)
        {
            lock (this)
            {
                DataSample pt = new DataSample(x, 0);
                int i = _data.BinarySearch(pt, DataSample.TimeCompare);
                if (i >= 0)
                    return i;
                return ~i;
            }
        }
        public bool IsPointExist(double x)
        {
            lock (this)
            {
                DataSample pt = new DataSample(x, 0);
                int i = _data.BinarySearch(pt, DataSample.TimeCompare);
                return i >= 0;
            }
        }
        /// <summary>
        /// fVal is NaN when no sample has exactly time x.
        /// </summary>
        public bool TryGetPointValue(double x, out float fVal)
        {
            lock (this)
            {
                DataSample pt = new DataSample(x, 0);
                int i = _data.BinarySearch(pt, DataSample.TimeCompare);
                if (i < 0)
                {
                    fVal = Single.NaN;
                    return false;
                }
                fVal = _data[i].Value;
                return true;
            }
        }
        /// <summary>
        /// Reduces the samples to GraphSamples along xAxis: one aggregate per visited screen
        /// column, plus extra exact points at the edges and around gaps. It returns true and
        /// replaces the contents of data.
        /// </summary>
        public bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            if (xAxis.Length == 0)
            {
                Array.Resize(ref data, 0);
                return true;
            }

            List<GraphSample> gsList = new List<GraphSample>(xAxis.Length * 2);

            lock (this)
            {
                int iValStart = (int)FindPointByX(xAxis.MinValue);
                int cntSameScreen = 0;
                bool b_hasLost = false;
                int screenPrevDiscont = -1;

                // The last sample left of MinValue is emitted at its saturated column, so the line
                // can enter from the left edge; later gap checks treat it as the previous column.
                if (iValStart > 0)
                {
                    DataSample p0 = _data[iValStart - 1];
                    if (!p0.IsDiscontinuity)
                    {
                        screenPrevDiscont = (int)Math.Floor(xAxis.ValueToScreenSaturated(_data[iValStart - 1].Time));
                        b_hasLost = true;
                        cntSameScreen = 1;
                        gsList.Add(new GraphSample(
                            screenPrevDiscont,
                            new PointD(_data[iValStart - 1].Time, _data[iValStart - 1].Value)));
                    }
                }

                int scrNewValStart;
                // The loop ends when columns or samples run out; scrNewValStart can jump forward
                // over empty columns.
                for (scrNewValStart = 0; scrNewValStart < xAxis.Length; )
                {
                    if (iValStart >= _data.Count)
                        break;

                    DataSample p0 = _data[iValStart];
                    // A discontinuity emits a break marker and clears b_hasLost, so no line is
                    // joined across it.
                    if (p0.IsDiscontinuity)
                    {
                        b_hasLost = false;
                        iValStart++;
                        gsList.Add(GraphSample.Discontinuity(scrNewValStart));
                        continue;
                    }

                    // timeEnd is the start time of the next column; samples before it belong to
                    // the current column.
                    double timeEnd = xAxis.ScreenToValue(scrNewValStart + 1);

                    DataRange range = DataRange.CreateNaN();
                    // When the next sample lies past this column, the loop jumps to that sample's
                    // own column. Before the jump, if the previous column merged several samples,
                    // its last sample is emitted again as an exact point. The jump uses the
                    // unsaturated mapping, so it may land past the axis length; that column is
                    // still emitted before the loop ends.
                    if (_data[iValStart].Time >= timeEnd)
                    {
                        // Одна точка на экран или меньше

                        if (b_hasLost && cntSameScreen > 1)
                            gsList.Add(new GraphSample(
                                screenPrevDiscont,
                                new PointD(_data[iValStart - 1].Time, _data[iValStart - 1].Value)));

                        range = new DataRange(_data[iValStart]);

                        scrNewValStart = (int)Math.Floor(xAxis.ValueToScreen(_data[iValStart].Time));
                        timeEnd = xAxis.ScreenToValue(scrNewValStart + 1);
                        cntSameScreen = 1;
                    }
                    else
                        cntSameScreen = 0;

                    while (iValStart < _data.Count && _data[iValStart].Time < timeEnd)
                    {
                        // After a jump of more than one column, the first sample of the new column
                        // is emitted alone first, so the incoming line ends at that exact point
                        // rather than at the aggregate.
                        if (cntSameScreen == 1 && b_hasLost && scrNewValStart - screenPrevDiscont > 1)
                            gsList.Add(range.CreateGraphSample(scrNewValStart));
                        cntSameScreen++;
                        DataSample sample = _data[iValStart];
                        range.Union(ref sample);
                        iValStart++;
                    }

                    gsList.Add(range.CreateGraphSample(scrNewValStart));

                    b_hasLost = cntSameScreen > 0;
                    screenPrevDiscont = scrNewValStart;
                    scrNewValStart++;
                }

                // If samples remain past the right end, the first of them is added at its column
                // so the line continues off the right edge. The last shown sample is added again
                // before it when its column merged several and a gap follows.
                if (b_hasLost && iValStart > 0 && iValStart < _data.Count)
                {
                    DataSample p0 = _data[iValStart - 1];
                    if (!p0.IsDiscontinuity)
                    {
                        scrNewValStart = (int)Math.Floor(xAxis.ValueToScreen(_data[iValStart].Time));

                        if (cntSameScreen > 1 && scrNewValStart - screenPrevDiscont > 1)
                            gsList.Add(new GraphSample(
                                screenPrevDiscont,
                                new PointD(_data[iValStart - 1].Time, _data[iValStart - 1].Value)));

                        gsList.Add(new GraphSample(
                            scrNewValStart,
                            new PointD(_data[iValStart].Time, _data[iValStart].Value)));
                    }
                }

                // data is resized to the exact count and filled, then passed to
                // Transform.ListTransform.
                Array.Resize(ref data, gsList.Count);
                gsList.CopyTo(data, 0);
                Transform.ListTransform(data);
            }

            return true;
        }

        /// <summary>
        /// Finds the first sample at or after minTime and the last at or before maxTime; returns
        /// false when none lies between. It takes no lock, so callers hold it. E.g. times [1,3,5]:
        /// range [2,4] gives 1 and 1 (true), and range [3.5,4] gives 2 and 1 (false).
        /// </summary>
        private bool TryGetIndexRange(double minTime, double maxTime, out int minIndex, out int maxIndex)
        {
            DataSample pt = new DataSample(minTime, 0);
            minIndex = _data.BinarySearch(pt, DataSample.TimeCompare);
            if (minIndex < 0)
                minIndex = ~minIndex;
            if (minIndex >= _data.Count)
            {
                maxIndex = minIndex;
                return false;
            }

            pt = new DataSample(maxTime, 0);
            maxIndex = _data.BinarySearch(pt, DataSample.TimeCompare);
            // Complement minus one turns an insertion point into the index of the last earlier
            // sample.
            if (maxIndex < 0)
                maxIndex = ~maxIndex - 1;

            return maxIndex >= minIndex;
        }
    }
}
