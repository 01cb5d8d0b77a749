using GraphComponent.Signal;
using System.Collections.Generic;

namespace GraphComponent.Editor
{
    /// <summary>
    /// One reversible edit. Both methods return false when the target no longer matches the state
    /// the step expects, and the caller then drops the history.
    /// </summary>
    abstract class UndoEditOperation
    {
        abstract public bool DoOperation(TableViewerControl editor);
        abstract public bool UndoOperation(TableViewerControl editor);
    }
    /// <summary>
    /// Swaps Do and Undo of the wrapped operation, so an inverse edit can be recorded by reusing an
    /// existing one.
    /// </summary>
    class UndoEditOperationReverter : UndoEditOperation
    {
        readonly UndoEditOperation _internalOperation;
        public UndoEditOperationReverter (UndoEditOperation internalOperation)
        {
            _internalOperation = internalOperation;
        }
        public override bool DoOperation(TableViewerControl editor)
        {
            return _internalOperation.UndoOperation(editor);
        }
        public override bool UndoOperation(TableViewerControl editor)
        {
            return _internalOperation.DoOperation(editor);
        }
    }
    /// <summary>
    /// Change of the single sample at _time. NaN on either side means that no sample exists there.
    /// </summary>
    class UndoOp_ValueEdit : UndoEditOperation
    {
        readonly float _valueBefore;
        readonly float _valueAfter;
        readonly double _time;
        readonly SignalSimpleSorted _baseSignal;
        public UndoOp_ValueEdit(SignalSimpleSorted baseSignal, double time, float oldValue, float newValue)
        {
            _baseSignal = baseSignal;
            _time = time;
            // Infinite values are stored as NaN, so they are recorded as "no sample".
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

        public override bool DoOperation(TableViewerControl editor)
        {
            float curValue;
            // Redo applies only if the signal still holds the before state: either no sample while
            // before is NaN, or exactly _valueBefore.
            if (!_baseSignal.TryGetPointValue(_time, out curValue))
            {
                if (!float.IsNaN(_valueBefore))
                {
                    return false;
                }
            }
            else
            {
                if (curValue != _valueBefore)
                {
                    return false;
                }
            }
            // NaN as the after state turns the edit into a removal of the sample.
            if (!float.IsNaN(_valueAfter))
            {
                _baseSignal.InsertPoint(new DataSample(_time, _valueAfter));
            }
            else
            {
                _baseSignal.RemoveSample(_time);
            }
            return true;
        }

        public override bool UndoOperation(TableViewerControl editor)
        {
            float curValue;
            // Mirror check against the after state before restoring.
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
                return _baseSignal.InsertPoint(new DataSample(_time, _valueBefore));
            }
            else
            {
                _baseSignal.RemoveSample(_time);
                return true;
            }
        }
    }
    /// <summary>
    /// Replacement of the whole sample list. An empty list is stored as null, meaning an empty
    /// signal.
    /// </summary>
    class UndoOp_WholeChanged : UndoEditOperation
    {
        readonly List<DataSample> _valueBefore;
        readonly List<DataSample> _valueAfter;
        readonly SignalSimpleSorted _baseSignal;
        public UndoOp_WholeChanged(SignalSimpleSorted baseSignal, List<DataSample> oldValue, List<DataSample> newValue)
        {
            _baseSignal = baseSignal;
            if ((oldValue == null) || (oldValue.Count == 0))
            {
                _valueBefore = null;
            }
            else
            {
                // GetRange makes a new list, so later changes to the caller's list do not reach
                // the history.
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

        public override bool DoOperation(TableViewerControl editor)
        {
            // Only the point count is checked against the expected state, not the sample values.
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
                if (_valueBefore != null)
                {
                    return false;
                }
            }
            _baseSignal.Clear(false);
            if (_valueAfter != null)
            {
                _baseSignal.AddSamples(_valueAfter);
            }
            return true;
        }
        public override bool UndoOperation(TableViewerControl editor)
        {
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

            _baseSignal.Clear(false);
            if (_valueBefore != null)
            {
                _baseSignal.AddSamples(_valueBefore);
            }
            return true;
        }
    }
    class UndoOp_PartlyChanged : UndoEditOperation
    {
        readonly List<DataSample> _valueBefore;
        readonly List<DataSample> _valueAfter;
        readonly long _pointsCntBefore;
        readonly long _pointsCntAfter;
        readonly int _editPosition;
        readonly SignalSimpleSorted _baseSignal;
        /// <summary>
        /// Must be built before the edit is applied, because the current PointsCnt is taken as the
        /// before count. For example, with 10 points and 3 replaced by 5, the after count is 12.
        /// </summary>
        public UndoOp_PartlyChanged(SignalSimpleSorted baseSignal, int editPosition, List<DataSample> oldValue, List<DataSample> newValue)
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

        public override bool DoOperation(TableViewerControl editor)
        {
            // Refuse if the count no longer matches. This is checked before anything is touched.
            if (_pointsCntBefore != _baseSignal.PointsCnt)
            {
                return false;
            }
            if (_valueBefore != null)
            {
                // Removal comes before insertion so that _editPosition still indexes the original
                // samples.
                _baseSignal.RemoveSamples(_editPosition, _valueBefore.Count);
            }
            if (_valueAfter != null)
            {
                _baseSignal.InsertSamples(_valueAfter);
            }
            // This check runs after the signal has already been changed, so false here does not
            // mean the signal is untouched.
            if (_pointsCntAfter != _baseSignal.PointsCnt)
            {
                return false;
            }
            return true;
        }
        public override bool UndoOperation(TableViewerControl editor)
        {
            if (_pointsCntAfter != _baseSignal.PointsCnt)
            {
                return false;
            }
            if (_valueAfter != null)
            {
                _baseSignal.RemoveSamples(_editPosition, _valueAfter.Count);
            }
            if (_valueBefore != null)
            {
                _baseSignal.InsertSamples(_valueBefore);
            }
            if (_pointsCntBefore != _baseSignal.PointsCnt)
            {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Undo sets the opposite of the new visibility, which assumes the column was in the other
    /// state before.
    /// </summary>
    class UndoOp_VisibilityChange : UndoEditOperation
    {
        readonly bool _valueAfter;
        readonly ColumnConfig _column;
        readonly int _position;
        public UndoOp_VisibilityChange(ColumnConfig column, bool bNewVisibility, int position)
        {
            _column = column;
            _valueAfter = bNewVisibility;
            _position = position;
        }
        public override bool DoOperation(TableViewerControl editor)
        {
            return editor.ShowHideColumn(_column, _valueAfter, _position);
        }
        public override bool UndoOperation(TableViewerControl editor)
        {
            return editor.ShowHideColumn(_column, !_valueAfter, _position);
        }
    }
}
