/*
 * Reversible edits for a table editor's undo history, each holding enough captured state to apply
 * or revert one change to a sorted signal or to a column's visibility. The value, entire and part
 * operations first check that the signal still matches the state they expect (a point value or a
 * point count) and return false without touching it when it does not. The part change also checks
 * the count again after editing. The sample-list operations keep their own lists made with
 * GetRange and store an empty list as null, so null means no samples. A reverter wraps any
 * operation to swap its two directions.
 */
using System.Collections.Generic;
using Libraries.Signals;
using GraphComponent.Signals;

namespace GraphComponent.Editor.Undo
{
    /// <summary>
    /// Base of every recorded edit: Do applies the change, Undo reverts it, and each returns
    /// whether it succeeded; UndoStack drops its whole history when either returns false.
    /// </summary>
    public abstract class UndoOperation
    {
        abstract public bool Do();
        abstract public bool Undo();
    }
    /// <summary>
    /// Inverts a wrapped operation, so Do runs its Undo and Undo runs its Do, passing both results
    /// through unchanged.
    /// </summary>
    class UndoOperationReverter : UndoOperation
    {
        readonly UndoOperation _internalOperation;
        public UndoOperationReverter (UndoOperation internalOperation)
        {
            _internalOperation = internalOperation;
        }
        public override bool Do()
        {
            return _internalOperation.Undo();
        }
        public override bool Undo()
        {
            return _internalOperation.Do();
        }
    }
    class UndoOperation_ValueChange : UndoOperation
    {
        /// <summary>
        /// NaN in either value means that no point exists at _time in that state.
        /// </summary>
        readonly float _valueBefore;
        readonly float _valueAfter;
        readonly double _time;
        readonly SignalSimpleSorted _baseSignal;
        public UndoOperation_ValueChange(SignalSimpleSorted baseSignal, double time, float oldValue, float newValue)
        {
            _baseSignal = baseSignal;
            _time = time;
            // An infinite value is kept as NaN, so passing an infinity is treated like passing no
            // point, and leads to removal rather than insertion.
            if (double.IsInfinity(oldValue))
            {
                _valueBefore = float.NaN;
            }
            else
            {
                _valueBefore = oldValue;
            }
            if (double.IsInfinity(newValue))
            {
                _valueAfter = float.NaN;
            }
            else
            {
                _valueAfter = newValue;
            }
        }

        public override bool Do()
        {
            float curValue;
            // A missing point matches only a NaN _valueBefore; for example, recording 1.5 to 2.0
            // and then finding no point at _time makes Do return false.
            if (!_baseSignal.TryGetPointValue(_time, out curValue))
            {
                if (!float.IsNaN(_valueBefore))
                {
                    return false;
                }
            }
            else
            {
                // Because NaN is unequal to every float, an existing point also fails this check
                // when _valueBefore is NaN, so an insertion is not applied again over a point that
                // is already there.
                if (curValue != _valueBefore)
                {
                    return false;
                }
            }
            // The result of InsertPoint is not used here, so Do reports true once the state check
            // has passed.
            if (!float.IsNaN(_valueAfter))
            {
                _baseSignal.InsertPoint(new DataSample(_time, _valueAfter), null);
            }
            else
            {
                _baseSignal.RemoveSample(_time, null);
            }
            return true;
        }

        /// <summary>
        /// Mirror of Do with the two values swapped, except that the insertion path returns
        /// InsertPoint's own result.
        /// </summary>
        public override bool Undo()
        {
            float curValue;
            if (!_baseSignal.TryGetPointValue(_time, out curValue))
            {
                if (!float.IsNaN(_valueAfter))
                {
                    return false;
                }
            }
            else
            {
                if (curValue != _valueAfter)
                {
                    return false;
                }
            }
            if (!float.IsNaN(_valueBefore))
            {
                return _baseSignal.InsertPoint(new DataSample(_time, _valueBefore), null);
            }
            else
            {
                _baseSignal.RemoveSample(_time, null);
                return true;
            }
        }
    }
    class UndoOperation_EntireChange : UndoOperation
    {
        readonly List<DataSample> _valueBefore;
        readonly List<DataSample> _valueAfter;
        readonly SignalSimpleSorted _baseSignal;
        /// <summary>
        /// Null and empty lists are both stored as null; non-empty ones are stored as new lists
        /// from GetRange, so later additions to or removals from the caller's lists do not change
        /// what gets restored.
        /// </summary>
        public UndoOperation_EntireChange(SignalSimpleSorted baseSignal, List<DataSample> oldValue, List<DataSample> newValue)
        {
            _baseSignal = baseSignal;
            if ((oldValue == null) || (oldValue.Count == 0))
            {
                _valueBefore = null;
            }
            else
            {
                _valueBefore = oldValue.GetRange(0, oldValue.Count);
            }
            if ((newValue == null) || (newValue.Count == 0))
            {
                _valueAfter = null;
            }
            else
            {
                _valueAfter = newValue.GetRange(0, newValue.Count);
            }
        }

        public override bool Do()
        {
            // Only the point count is compared with the stored state, not the samples themselves;
            // a signal with 3 points passes when _valueBefore holds any 3 samples.
            bool hadValue = _baseSignal.PointsCnt != 0;
            if (hadValue)
            {
                if (_valueBefore == null)
                {
                    return false;
                }
                if (_baseSignal.PointsCnt != _valueBefore.Count)
                {
                    return false;
                }
            }
            else
            {
                // An empty signal is accepted only when the stored before state is also empty.
                if (_valueBefore != null)
                {
                    return false;
                }
            }
            // With nothing to add back, the clear itself tells the views of the change.
            _baseSignal.Clear(_valueAfter == null, null);
            if (_valueAfter != null)
            {
                _baseSignal.AddSamples(_valueAfter);
            }
            return true;
        }
        public override bool Undo()
        {
            // Undo repeats the checks and rebuild of Do with the before and after lists exchanged.
            bool hadValue = _baseSignal.PointsCnt != 0;
            if (hadValue)
            {
                if (_valueAfter == null)
                {
                    return false;
                }
                if (_baseSignal.PointsCnt != _valueAfter.Count)
                {
                    return false;
                }
            }
            else
            {
                if (_valueAfter != null)
                {
                    return false;
                }
            }

            _baseSignal.Clear(_valueBefore == null, null);
            if (_valueBefore != null)
            {
                _baseSignal.AddSamples(_valueBefore);
            }
            return true;
        }
    }
    class UndoOperation_PartChange : UndoOperation
    {
        readonly List<DataSample> _valueBefore;
        readonly List<DataSample> _valueAfter;
        readonly long _pointsCntBefore;
        readonly long _pointsCntAfter;
        readonly int _editPosition;
        readonly SignalSimpleSorted _baseSignal;
        /// <summary>
        /// Must be built before the edit is applied, because PointsCnt read here becomes the before
        /// count; the after count is derived from it, e.g. 10 points with 3 replaced by 5 gives 10
        /// - 3 + 5 = 12.
        /// </summary>
        public UndoOperation_PartChange(SignalSimpleSorted baseSignal, int editPosition, List<DataSample> oldValue, List<DataSample> newValue)
        {
            _baseSignal = baseSignal;
            _editPosition = editPosition;
            _pointsCntBefore = _baseSignal.PointsCnt;
            _pointsCntAfter = _baseSignal.PointsCnt;
            if ((oldValue == null) || (oldValue.Count == 0))
            {
                _valueBefore = null;
            }
            else
            {
                _valueBefore = oldValue.GetRange(0, oldValue.Count);
                _pointsCntAfter -= oldValue.Count;
            }
            if ((newValue == null) || (newValue.Count == 0))
            {
                _valueAfter = null;
            }
            else
            {
                _valueAfter = newValue.GetRange(0, newValue.Count);
                _pointsCntAfter += newValue.Count;
            }
        }

        public override bool Do()
        {
            if (_pointsCntBefore != _baseSignal.PointsCnt)
            {
                return false;
            }
            // Removes as many samples as were replaced, starting at _editPosition, then lets
            // InsertSamples place the new ones.
            if (_valueBefore != null)
            {
                _baseSignal.RemoveSamples(_editPosition, _valueBefore.Count, null);
            }
            if (_valueAfter != null)
            {
                _baseSignal.InsertSamples(_valueAfter, null);
            }
            // This second check runs after the signal has already been changed, so a false result
            // here leaves the edit applied.
            if (_pointsCntAfter != _baseSignal.PointsCnt)
            {
                return false;
            }
            return true;
        }
        public override bool Undo()
        {
            // Reverses Do: removes the inserted samples from _editPosition and puts the replaced
            // ones back, with the two count checks swapped.
            if (_pointsCntAfter != _baseSignal.PointsCnt)
            {
                return false;
            }
            if (_valueAfter != null)
            {
                _baseSignal.RemoveSamples(_editPosition, _valueAfter.Count, null);
            }
            if (_valueBefore != null)
            {
                _baseSignal.InsertSamples(_valueBefore, null);
            }
            if (_pointsCntBefore != _baseSignal.PointsCnt)
            {
                return false;
            }
            return true;
        }
    }
    class UndoOperation_VisibilityChange : UndoOperation
    {
        readonly bool _valueAfter;
        readonly ColumnConfig _column;
        readonly TableViewerControl _editor;
        /// <summary>
        /// Only the new visibility is stored; the state before the edit is taken to be its
        /// opposite.
        /// </summary>
        public UndoOperation_VisibilityChange(TableViewerControl editor, ColumnConfig column, bool bNewVisibility)
        {
            _editor = editor;
            _column = column;
            _valueAfter = bNewVisibility;
        }
        public override bool Do()
        {
            return _editor.ShowHideColumn(_column, _valueAfter, false);
        }
        public override bool Undo()
        {
            // Undo shows the column if Do hid it and hides it if Do showed it, whatever its
            // visibility actually was before the edit.
            return _editor.ShowHideColumn(_column, !_valueAfter, false);
        }
    }
    /// <summary>
    /// Shift of the samples between minTime and maxTime; the samples it overwrote are restored by
    /// the operations recorded before it.
    /// </summary>
    class UndoOperation_MovePoints : UndoOperation
    {
        readonly SignalSimpleSorted _baseSignal;
        readonly double _minTime;
        readonly double _maxTime;
        readonly double _shift;
        public UndoOperation_MovePoints(SignalSimpleSorted baseSignal, double minTime, double maxTime, double shift)
        {
            _baseSignal = baseSignal;
            _minTime = minTime;
            _maxTime = maxTime;
            _shift = shift;
        }
        public override bool Do()
        {
            return _baseSignal.MovePoints(_minTime, _maxTime, _shift, null);
        }
        public override bool Undo()
        {
            // The moved range now sits at the shifted times, so it is moved back from there; min
            // 2, max 5 and shift 3 give a move of the range 5..8 by -3.
            return _baseSignal.MovePoints(_minTime + _shift, _maxTime + _shift, -_shift, null);
        }
    }
}
