/*
 * Keeps a signal's samples in a list ordered by time and keeps _dataRect as the time span (Left,
 * Right) and value span (Bottom, Top) of those samples. Bulk adds and the editor operations
 * (insert, move, update, remove, clear) preserve that order and, when given an UndoEditStack,
 * record how to reverse each change. Bounds are adjusted incrementally when no extreme can have
 * been lost, and all values are rescanned when an extreme was replaced or removed. Lookups
 * binary-search by time with DataSample.TimeCompare, and GetGraphData condenses the samples into
 * one entry per screen column. List changes are made under lock(this) and reported through
 * _DataChanged.
 */
using GraphComponent.Editor;
using System.Collections.Generic;

namespace GraphComponent.Signal {
    // SignalSimpleSorted: the same as SignalSimple, but the points are kept sorted by time
    public class SignalSimpleSorted : SignalSimple, IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable {
        // IDataSourceSimpleWriter
        public override void AddSample(DataSample data) {
            // Adds one sample at its sorted position. Nothing happens after disposal, for a time
            // failing Check.Valid, or for a time already stored; in the last case the stored
            // sample is kept.
            if (_disposed)
                return;

            // ignore invalid time
            if (!Check.Valid(data.Time))
                return;

            lock (this) {
                // if first time and point is valid
                if (_data.Count == 0) {
                    // The first stored sample must have a valid value because the bounds are
                    // seeded from it.
                    if (!Check.Valid(data.Value))
                        return;
                    _data.Add(data);
                    _dataRect.Left = _dataRect.Right = data.Time;
                    _dataRect.Top = _dataRect.Bottom = data.Value;
                } else {
                    // When the time is absent, BinarySearch returns the complement of the
                    // insertion point. For example, stored times 1, 3, 5 and a new time 4 give ~2,
                    // so the sample goes in at index 2.
                    int index = _data.BinarySearch(data, DataSample.TimeCompare);
                    if (index >= 0) {
                        return; // point with the same x value already exists
                    } else {
                        index = ~index;
                        // An invalid value may sit between or after stored samples, but it never
                        // becomes the first sample.
                        if (index == 0 && !Check.Valid(data.Value))
                            return; // point is before all known points and invalid - ignore it
                        _data.Insert(index, data);
                        _dataRect.Union(new PointD(data.Time, data.Value));
                    }
                }
            }
            _DataChanged();
        }

        /// <summary>
        /// Merges a batch into the store. The caller's list is modified in place: samples with
        /// invalid times are removed and the rest may be sorted. Then one of four cases applies:
        /// empty store, batch wholly before the store, batch wholly after it, or an overlapping
        /// merge.
        /// </summary>
        public override void AddSamples(List<DataSample> data) {
            if (_disposed)
                return;

            bool isSortNeeded = false;
            bool hasValidSamples = false;
            // The backward scan removes invalid times and compares each kept sample with the one
            // kept just before it in scan order. Removals shift later items down, so that sample
            // sits at i + 1, and hasValidSamples guarantees it exists.
            for (int i = data.Count; i-- > 0; ) {
                if (!Check.Valid(data[i].Time)) {
                    data.RemoveAt(i);
                    continue;
                }
                if (hasValidSamples && !isSortNeeded && data[i].Time > data[i + 1].Time) {
                    isSortNeeded = true;
                }
                hasValidSamples = true;
            }

            if (!hasValidSamples)
                return;

            // The sort runs only when the scan found an out-of-order pair, so input that is
            // already sorted skips it.
            if (isSortNeeded)
                data.Sort(DataSample.TimeCompare);

            lock (this) {
                if (_data.Count == 0) {
                    // Leading samples go through _CheckInvalidLeadingSamples, which takes the list
                    // by ref and stops the add by returning false.
                    if (!_CheckInvalidLeadingSamples(ref data))
                        return;
                    _data.AddRange(data);

                    _dataRect.Left = _data[0].Time;
                    _dataRect.Right = _data[_data.Count - 1].Time;

                    // Value bounds start from the first batch sample here and are widened by the
                    // loop that follows the four cases.
                    _dataRect.Top = _dataRect.Bottom = data[0].Value;
                } else if (data[data.Count - 1].Time < _data[0].Time) {
                    // The batch ends before the first stored time, so it is prepended after the
                    // same leading-sample check.
                    if (!_CheckInvalidLeadingSamples(ref data))
                        return;
                    _data.InsertRange(0, data);

                    _dataRect.Left = data[0].Time;
                } else if (_data[_data.Count - 1].Time < data[0].Time) {
                    // The batch starts after the last stored time, so it is appended unchanged;
                    // its leading samples cannot become the first sample.
                    _data.AddRange(data);

                    _dataRect.Right = data[data.Count - 1].Time;
                } else {
                    // insert into proper location, sort
                    if (data[0].Time < _data[0].Time) {
                        // Overlapping batch that starts earlier: leading batch samples with
                        // invalid values, up to the first stored time, are dropped so that none
                        // becomes the new first sample. If that scan reaches the end of the batch,
                        // nothing is added.
                        int index = data.BinarySearch(_data[0], DataSample.TimeCompare);
                        if (index < 0)
                            index = ~index;
                        if (index > data.Count)
                            index = data.Count;
                        int i = 0;
                        while (i < index && !Check.Valid(data[i].Value)) i++;
                        if (i == data.Count)
                            return;
                        if (i > 0)
                            data.RemoveRange(0, i);
                    }

                    // Two-way merge of the sorted store and the sorted batch into a new list. On
                    // equal times the stored sample goes first, and both samples are kept.
                    int cur = 0;
                    int inp = 0;
                    List<DataSample> newData = new List<DataSample>(_data.Count + data.Count);
                    while (true) {
                        if (cur >= _data.Count) {
                            // add the rest of input points and exit
                            while (inp < data.Count)
                                newData.Add(data[inp++]);
                            break;
                        } else if (inp >= data.Count) {
                            // add the rest of internal points and exit
                            while (cur < _data.Count)
                                newData.Add(_data[cur++]);
                            break;
                        } else {
                            if (_data[cur].Time <= data[inp].Time)
                                newData.Add(_data[cur++]);
                            else
                                newData.Add(data[inp++]);
                        }
                    }
                    _data.Clear();
                    _data.AddRange(newData);
                }

                // Each valid batch value may widen the value span. The time bounds are then reread
                // from the ends of the final list, which covers all four cases.
                foreach (DataSample ds in data) {
                    if (Check.Valid(ds.Value)) {
                        if (_dataRect.Bottom > ds.Value) {
                            _dataRect.Bottom = ds.Value;
                        } else if (_dataRect.Top < ds.Value) {
                            _dataRect.Top = ds.Value;
                        }
                    }
                }

                _dataRect.Left = _data[0].Time;
                _dataRect.Right = _data[_data.Count - 1].Time;
            }
            _DataChanged();
        }

        /// <summary>
        /// Moves the sample at exactly oldTime to newTime and returns false if no sample has that
        /// exact time. A sample already at newTime is overwritten with the moved value and the
        /// source is removed; otherwise the sample is relocated to its sorted position.
        /// </summary>
        internal bool MovePoint(double oldTime, double newTime, UndoEditStack undoCollector) {
            lock (this) {
                if (oldTime == newTime)
                    return true;
                int srcIndex = (int)FindPointByX(oldTime);
                if (srcIndex < 0 || srcIndex >= _data.Count)
                    return false;
                if (_data[srcIndex].Time != oldTime)
                    return false;
                int dstIndex = (int)FindPointByX(newTime);

                if (dstIndex >= 0 && dstIndex < _data.Count && _data[dstIndex].Time == newTime) {
                    // existing point at target time - overwrite and remove source
                    bool hasDimChanged = _data[dstIndex].Value == _dataRect.Top || _data[dstIndex].Value == _dataRect.Bottom;
                    float valToMove = _data[srcIndex].Value;

                    // Undo for an overwrite is recorded as two value edits: the target's old value
                    // becomes the moved value, and the source's value becomes NaN, meaning
                    // deleted.
                    if (undoCollector != null) {
                        undoCollector.AddUndoOperation(new UndoOp_ValueEdit(this, newTime,
                            _data[dstIndex].Value, valToMove));
                        undoCollector.AddUndoOperation(new UndoOp_ValueEdit(this, oldTime,
                            valToMove, float.NaN));
                    }
                    _data[dstIndex] = new DataSample(newTime, valToMove);
                    _data.RemoveAt(srcIndex);

                    _dataRect.Left = _data[0].Time;
                    _dataRect.Right = _data[_data.Count - 1].Time;
                    if (hasDimChanged) {
                        _dataRect.Top = _dataRect.Bottom = _data[0].Value;
                        foreach (DataSample ds in _data) {
                            if (ds.Value > _dataRect.Top) {
                                _dataRect.Top = ds.Value;
                            } else if (ds.Value < _dataRect.Bottom) {
                                _dataRect.Bottom = ds.Value;
                            }
                        }
                    }

                    _DataChanged();
                } else {
                    // simply move to target time
                    float valToMove = _data[srcIndex].Value;

                    if (undoCollector != null) {
                        undoCollector.AddUndoOperation(new UndoOp_ValueEdit(this, oldTime,
                            valToMove, float.NaN));
                        undoCollector.AddUndoOperation(new UndoOp_ValueEdit(this, newTime,
                            float.NaN, valToMove));
                    }
                    // FindPointByX returns the insertion index for newTime. A result of src or
                    // src+1 means newTime still lies between the same neighbours, so the sample is
                    // rewritten in place. For example, with times 1, 3, 5, moving 3 to 4 gives
                    // index 2, which is src+1.
                    if (dstIndex == srcIndex || dstIndex == srcIndex + 1) {
                        _data[srcIndex] = new DataSample(newTime, valToMove);
                        if (srcIndex == 0)
                            _dataRect.Left = newTime;
                        if (srcIndex == _data.Count - 1)
                            _dataRect.Right = newTime;

                        _DataChanged();
                    } else {
                        // Otherwise the sample is removed and reinserted, and the removal shifts
                        // later indices down by one. Moving 3 to 6 in times 1, 3, 5 gives index 3,
                        // reduced to 2, so the sample lands last.
                        _data.RemoveAt(srcIndex);
                        if (dstIndex > srcIndex)
                            dstIndex--;
                        _data.Insert(dstIndex, new DataSample(newTime, valToMove));
                        _dataRect.Left = _data[0].Time;
                        _dataRect.Right = _data[_data.Count - 1].Time;

                        _DataChanged();
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Only a sample whose time matches exactly is updated. C# locks are reentrant, so calling
        /// the index overload while holding the lock is allowed.
        /// </summary>
        internal bool UpdatePoint(double time, float newValue, UndoEditStack undoCollector) {
            lock (this) {
                int index = (int)FindPointByX(time);
                if (index < 0 || index >= _data.Count)
                    return false;
                if (_data[index].Time != time)
                    return false;
                return UpdatePoint(index, newValue, undoCollector);
            }
        }

        /// <summary>
        /// The index is used without a range check; the callers in this class verify it first.
        /// Infinite values are stored as NaN.
        /// </summary>
        internal bool UpdatePoint(int index, float newValue, UndoEditStack undoCollector) {
            lock (this) {
                if (float.IsInfinity(newValue))
                    newValue = float.NaN;

                bool needRecalcDataSpan = false;
                //Update boundaries if needed
                if (!float.IsNaN(_data[index].Value)) {
                    if (_data[index].Value == _dataRect.Top) {
                        if (newValue >= _dataRect.Top) {
                            _dataRect.Top = newValue;
                        } else {
                            needRecalcDataSpan = true;
                        }
                    }
                    if (_data[index].Value == _dataRect.Bottom) {
                        if (newValue <= _dataRect.Bottom) {
                            _dataRect.Bottom = newValue;
                        } else {
                            needRecalcDataSpan = true;
                        }
                    }
                } else if (!float.IsNaN(newValue)) {
                    if (newValue > _dataRect.Top) {
                        _dataRect.Top = newValue;
                    } else if (newValue < _dataRect.Bottom) {
                        _dataRect.Bottom = newValue;
                    }
                }
                // Undo records the old and new values at this time before the sample is
                // overwritten.
                if (undoCollector != null) {
                    undoCollector.AddUndoOperation(new UndoOp_ValueEdit(this, _data[index].Time,
                            _data[index].Value, newValue));
                }
                _data[index] = new DataSample(_data[index].Time, newValue);

                if (needRecalcDataSpan) {
                    // The scan is seeded from _data[0]; while the seed is NaN it is replaced by
                    // the next value, since no comparison with NaN is true.
                    _dataRect.Top = _dataRect.Bottom = _data[0].Value;
                    foreach (DataSample d in _data) {
                        if (double.IsNaN(_dataRect.Top)) {
                            _dataRect.Top = _dataRect.Bottom = d.Value;
                        } else if (d.Value > _dataRect.Top) {
                            _dataRect.Top = d.Value;
                        } else if (d.Value < _dataRect.Bottom) {
                            _dataRect.Bottom = d.Value;
                        }
                    }
                }
            }
            _DataChanged();
            return true;
        }

        /// <summary>
        /// Inserts a sample at its sorted position; if its time already exists, the call becomes an
        /// in-place value update. A sample that is alone in the store collapses the bounds onto
        /// itself, and otherwise the bounds widen to include it.
        /// </summary>
        internal bool InsertPoint(DataSample pt, UndoEditStack undoCollector) {
            lock (this) {
                int index = (int)FindPointByX(pt.Time);
                if (index < _data.Count && _data[index].Time == pt.Time)
                    return UpdatePoint(index, pt.Value, undoCollector);

                if (undoCollector != null) {
                    undoCollector.AddUndoOperation(new UndoOp_ValueEdit(this, pt.Time, float.NaN,
                        pt.Value));
                }
                _data.Insert(index, pt);

                if (_data.Count > 1) {
                    if (pt.Value > _dataRect.Top) {
                        _dataRect.Top = pt.Value;
                    } else if (pt.Value < _dataRect.Bottom) {
                        _dataRect.Bottom = pt.Value;
                    }
                    if (pt.Time < _dataRect.Left) {
                        _dataRect.Left = pt.Time;
                    }
                    if (pt.Time > _dataRect.Right) {
                        _dataRect.Right = pt.Time;
                    }
                } else {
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
        /// Inserts a block of strictly increasing samples that must fit into one gap of the store
        /// without interleaving. With times 1 and 10 stored, the block 2, 3 fits, while 2, 12 is
        /// refused because 12 is not below 10. Null, empty, NaN-time or unordered input returns
        /// false.
        /// </summary>
        internal bool InsertSamples(List<DataSample> points, UndoEditStack undoCollector) {
            if (points == null || points.Count == 0)
                return false;

            if (double.IsNaN(points[0].Time))
                return false;
            for (int i = 1; i < points.Count; i++) {
                if (double.IsNaN(points[i].Time))
                    return false;
                if (points[i - 1].Time >= points[i].Time)
                    return false;
            }

            lock (this) {
                int firstIndex = (int)FindPointByX(points[0].Time);

                if (firstIndex < _data.Count) {
                    if (firstIndex > 0 && _data[firstIndex - 1].Time >= points[0].Time)
                        return false;
                    if (points[points.Count - 1].Time >= _data[firstIndex].Time)
                        return false;
                }

                // Undo records the insertion position together with the same list object that is
                // inserted into the store.
                if (undoCollector != null) {
                    undoCollector.AddUndoOperation(new UndoOp_PartlyChanged(this, firstIndex,
                        null, points));
                }

                _data.InsertRange(firstIndex, points);

                // Left moves only when the block went to the front, and Right only when it went to
                // the end.
                if (firstIndex == 0)
                    _dataRect.Left = points[0].Time;
                if (firstIndex + points.Count == _data.Count)
                    _dataRect.Right = points[points.Count - 1].Time;

                // If the store was empty beforehand, the value span is seeded from the first new
                // point before the widening loop.
                if (_data.Count == points.Count) {
                    _dataRect.Top = points[0].Value;
                    _dataRect.Bottom = points[0].Value;
                }

                foreach (DataSample d in points) {
                    if (d.Value > _dataRect.Top) {
                        _dataRect.Top = d.Value;
                    } else if (d.Value < _dataRect.Bottom) {
                        _dataRect.Bottom = d.Value;
                    }
                }
            }
            _DataChanged();
            return true;
        }

        internal long RemoveSample(int index, UndoEditStack undoCollector) {
            return RemoveSamples(index, 1, undoCollector);
        }

        internal long RemoveSample(double time, UndoEditStack undoCollector) {
            lock (this) {
                int index = (int)FindPointByX(time);
                if (index < 0 || index >= _data.Count)
                    return 0;
                if (_data[index].Time != time)
                    return 0;
                return RemoveSamples(index, 1, undoCollector);
            }
        }

        /// <summary>
        /// Removes samples with minTime &lt;= time &lt;= maxTime. minIndex is the first sample at
        /// or after minTime, and maxIndex is made exclusive by stepping past an exact match. For
        /// example, times 1, 3, 5, 7 with range 2..5 give indices 1 and 3, which removes 3 and 5.
        /// </summary>
        internal long RemoveSamples(double minTime, double maxTime, UndoEditStack undoCollector) {
            lock (this) {
                int minIndex = (int)FindPointByX(minTime);
                int maxIndex = (int)FindPointByX(maxTime);
                if (maxIndex < _data.Count && _data[maxIndex].Time == maxTime)
                    maxIndex++;
                int removeCnt = maxIndex - minIndex;
                if (removeCnt <= 0)
                    return 0;
                return RemoveSamples(minIndex, removeCnt, undoCollector);
            }
        }

        /// <summary>
        /// A negative start index shortens the count, so index -2 with count 5 removes indices 0 to
        /// 2. A range past the end is cut at the last sample. The return value is the number
        /// actually removed, and the change is reported only when it is above 0.
        /// </summary>
        internal long RemoveSamples(int index, int count, UndoEditStack undoCollector) {
            int removedCount = 0;
            if (index < 0) {
                count += index;
                index = 0;
            }
            if (count <= 0)
                return 0;

            lock (this) {
                if (index + count > _data.Count) {
                    count = _data.Count - index;
                    if (count <= 0)
                        return 0;
                }

                // Removing everything resets the bounds to an empty RectD, and undo receives the
                // whole old list.
                if (_data.Count == count) {
                    if (undoCollector != null) {
                        undoCollector.AddUndoOperation(new UndoOp_WholeChanged(this, _data, null));
                    }
                    removedCount = _data.Count;
                    _data.Clear();
                    _dataRect = new RectD();
                } else {
                    // When the removed range touches an end, the time bound moves to the first or
                    // last surviving sample; a middle range leaves both time bounds unchanged.
                    if (index == 0)
                        _dataRect.Left = _data[count].Time;
                    else if (index + count == _data.Count)
                        _dataRect.Right = _data[_data.Count - 1 - count].Time;

                    bool needRecalcY = false;
                    // When at least half the samples go, the value span is rescanned without
                    // further checks. Otherwise it is rescanned only if a removed value equals Top
                    // or Bottom.
                    if (count * 2 >= _data.Count) {
                        needRecalcY = true;
                    } else {
                        for (int i = index; i < index + count; i++) {
                            if (_data[i].Value == _dataRect.Top || _data[i].Value == _dataRect.Bottom) {
                                needRecalcY = true;
                                break;
                            }
                        }
                    }

                    if (undoCollector != null) {
                        undoCollector.AddUndoOperation(new UndoOp_PartlyChanged(this, index,
                            _data.GetRange(index, count), null));
                    }
                    _data.RemoveRange(index, count);
                    removedCount = count;

                    if (needRecalcY) {
                        _dataRect.Top = _dataRect.Bottom = _data[0].Value;
                        foreach (DataSample d in _data) {
                            if (d.Value > _dataRect.Top) {
                                _dataRect.Top = d.Value;
                            } else if (d.Value < _dataRect.Bottom) {
                                _dataRect.Bottom = d.Value;
                            }
                        }
                    }
                }
            }
            if (removedCount > 0)
                _DataChanged();
            return removedCount;
        }

        /// <summary>
        /// Removes every sample and resets the bounds. raiseDataChanged lets the caller suppress
        /// the notification, and an empty store records no undo.
        /// </summary>
        internal void Clear(bool raiseDataChanged, UndoEditStack undoCollector) {
            if (_disposed)
                return;

            lock (this) {
                if (_data.Count == 0)
                    return;
                if (undoCollector != null) {
                    undoCollector.AddUndoOperation(new UndoOp_WholeChanged(this, _data, null));
                }
                _data.Clear();
                _dataRect = new RectD();
            }
            if (raiseDataChanged)
                _DataChanged();
        }

        // IDataSourceSimple
        public override long FindPointByX(double x) {
            // Returns the index of the sample at x or, if none, the index where x would be
            // inserted, which equals the count past the last sample. With times 1, 3, 5: x 3 gives
            // 1, x 4 gives 2, and x 6 gives 3.
            lock (this) {
                DataSample dummyPoint = new DataSample(x, 0);

                int index = _data.BinarySearch(dummyPoint, DataSample.TimeCompare);
                if (index >= 0) {
                    return index;
                }
                return ~index;
            }
        }

        public bool IsPointExist(double x) {
            lock (this) {
                DataSample dummyPoint = new DataSample(x, 0);
                int index = _data.BinarySearch(dummyPoint, DataSample.TimeCompare);
                return index >= 0;
            }
        }

        /// <summary>
        /// This is an exact-time lookup; when no sample has time x, fVal is NaN and the result is
        /// false.
        /// </summary>
        public bool TryGetPointValue(double x, out float fVal) {
            lock (this) {
                DataSample dummyPoint = new DataSample(x, 0);

                int index = _data.BinarySearch(dummyPoint, DataSample.TimeCompare);
                if (index < 0) {
                    fVal = float.NaN;
                    return false;
                }
                fVal = _data[index].Value;
                return true;
            }
        }

        // IDataSourceGraph

        public bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort) {
            // Condenses the samples into graph points per screen column of xAxis. Samples within
            // one column are merged into a DataRange and emitted as one GraphSample, and
            // discontinuity samples become discontinuity markers. One sample beyond each edge is
            // added so the line reaches the borders, and an axis of length 0 yields an empty
            // array.
            if (xAxis.Length == 0) {
                System.Array.Resize(ref data, 0);
                return true;
            }

            List<GraphSample> result = new List<GraphSample>(xAxis.Length * 2);

            lock (this) {
                int index = (int)FindPointByX(xAxis.MinValue);
                int i = 0; // interregion count
                bool prevAccepted = false;
                int prevScr = -1; // <0 means prevPoint is empty
                // The sample just before the axis start is emitted at its screen position so the
                // line enters from the left; a discontinuity there is not emitted.
                if (index > 0) {
                    DataSample dp = _data[index - 1];
                    if (dp.IsDiscontinuity == false) {
                        prevScr = (int)System.Math.Floor(xAxis.ValueToScreenSaturated(_data[index - 1].Time));
                        prevAccepted = true;
                        i = 1;
                        result.Add(new GraphSample(prevScr, new PointD(_data[index - 1].Time, _data[index - 1].Value)));
                    }
                }
                int scr = 0;
                while (scr < xAxis.Length) {
                    if (index >= _data.Count)
                        break;
                    DataSample dp = _data[index];
                    if (dp.IsDiscontinuity) {
                        prevAccepted = false;
                        index++;
                        result.Add(GraphSample.Discontinuity(scr));
                        continue;
                    }
                    // nextSrcBegin is the axis value where the next column begins; samples earlier
                    // than it belong to column scr.
                    double nextSrcBegin = xAxis.ScreenToValue(scr + 1);
                    DataRange avgRange = DataRange.CreateNaN();

                    // If the next sample lies beyond this column, the empty columns are skipped by
                    // jumping scr to that sample's column. Before jumping, when the previous
                    // column merged several samples, its last real sample is emitted again so the
                    // line continues from it rather than from the merged range.
                    if (_data[index].Time >= nextSrcBegin) {
                        // jump to the screen position of the next point
                        if (prevAccepted && i > 1) {
                            result.Add(new GraphSample(prevScr, new PointD(_data[index - 1].Time,
                                _data[index - 1].Value)));
                        }
                        avgRange = new DataRange(_data[index]);
                        scr = (int)System.Math.Floor(xAxis.ValueToScreen(_data[index].Time));
                        nextSrcBegin = xAxis.ScreenToValue(scr + 1);
                        i = 1;
                    } else {
                        i = 0;
                    }
                    while (index < _data.Count && _data[index].Time < nextSrcBegin) {
                        // When this column is more than one column past the previous accepted one,
                        // the seeded range is emitted once before merging continues.
                        if (i == 1 && prevAccepted && (scr - prevScr > 1)) {
                            result.Add(avgRange.CreateGraphSample(scr));
                        }
                        i++;
                        DataSample sample = _data[index];
                        avgRange.Union(ref sample);
                        index++;
                    }
                    result.Add(avgRange.CreateGraphSample(scr));
                    prevAccepted = i > 0;
                    prevScr = scr;
                    scr++;
                }
                // After the loop, the first sample past the visible range is added at its column
                // so the line leaves to the right. It is preceded by the last visible sample when
                // the final column merged several samples and a gap follows.
                if (prevAccepted && index > 0 && index < _data.Count) {
                    DataSample dp = _data[index - 1];
                    if (dp.IsDiscontinuity == false) {
                        int curScr = (int)System.Math.Floor(xAxis.ValueToScreen(_data[index].Time));
                        if (i > 1 && curScr - prevScr > 1) {
                            result.Add(new GraphSample(prevScr, new PointD(_data[index - 1].Time,
                                _data[index - 1].Value)));
                        }
                        result.Add(new GraphSample(curScr, new PointD(_data[index].Time,
                            _data[index].Value)));
                    }
                }

                // The points are copied into the caller's array, which is resized to fit, and
                // Transform.ListTransform is applied while the lock is still held.
                System.Array.Resize(ref data, result.Count);
                result.CopyTo(data, 0);

                Transform.ListTransform(data);
            }
            return true;
        }
    }
}
