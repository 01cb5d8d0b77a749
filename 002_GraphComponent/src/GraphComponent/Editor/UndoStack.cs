/*
 * Records user edits as undo steps and replays them. Callers bracket an edit with StartStep and
 * EndStep and report each change through Add. Only the outermost pair of a nested bracket opens
 * and closes a step, and a step is kept only if it collected operations. Undo and Redo move one
 * step between the two stacks; while a step is replayed, recording is blocked so the replayed
 * changes are not collected again. Changed fires after each undo or redo that runs a step and
 * after each step that is closed.
 */
using System;
using System.Collections.Generic;

namespace GraphComponent.Editor.Undo
{
    /// <summary>
    /// Undo and redo history of a table editor; each step groups the operations of one user edit.
    /// </summary>
    public class UndoStack
    {
        readonly TableViewerControl _parentEditor;
        
        /// <summary>
        /// Depth of nested recording blocks; any value above zero makes StartStep, EndStep and Add
        /// skip creating, closing or filling a step.
        /// </summary>
        int _ForbidsUndoCollectCnt = 0;
        void _ForbidUndoCollect()
        {
            _ForbidsUndoCollectCnt++;
        }
        void _AdmitUndoCollect()
        {
            // Never drops below zero, so an unmatched call has no effect.
            if (_ForbidsUndoCollectCnt > 0)
            {
                _ForbidsUndoCollectCnt--;
            }
        }

        /// <summary>
        /// These numbers are initial capacities only; neither history has a size limit.
        /// </summary>
        Stack<UndoStep> _UndoActions = new Stack<UndoStep>(100);
        Stack<UndoStep> _RedoActions = new Stack<UndoStep>(10);
        UndoStep _curWriteStep;

        public int UndoCount { get { return _UndoActions.Count; } }
        public int RedoCount { get { return _RedoActions.Count; } }

        public UndoStack(TableViewerControl editor)
        {
            _parentEditor = editor;
            _parentEditor.UndoStack = this;
        }
        public bool Redo()
        {
            if (_RedoActions.Count == 0)
            {
                return false;
            }
            bool result = true;
            // Blocks recording while the step runs, so StartStep and Add calls made during the
            // replay do not open or fill a step.
            _ForbidUndoCollect();
            UndoStep stepToRedo = _RedoActions.Pop();
            if (!stepToRedo.DoOperation(_parentEditor))
            {
                //the edit step cannot be used anymore as the underlying signals were changed 
                _RedoActions.Clear();
                _UndoActions.Clear();
                result = false;
            }
            else
            {
                _UndoActions.Push(stepToRedo);
            }
            _AdmitUndoCollect();
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
            return result;
        }
        public bool Undo()
        {
            if (_UndoActions.Count == 0)
            {
                return false;
            }
            bool result = true;
            _ForbidUndoCollect();
            UndoStep stepToUndo = _UndoActions.Pop();
            if (!stepToUndo.UndoOperation(_parentEditor))
            {
                //the edit step cannot be used anymore as the underlying signals were changed 
                _RedoActions.Clear();
                _UndoActions.Clear();
                result = false;
            }
            else
            {
                _RedoActions.Push(stepToUndo);
            }
            _AdmitUndoCollect();
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
            return result;
        }

        int _EditOpersStarted;
        public void StartStep()
        {
            // The depth is counted even while recording is blocked, which keeps EndStep calls
            // balanced; only the first StartStep of a nested group goes on to create a step.
            _EditOpersStarted++;
            if (_EditOpersStarted > 1)
            {
                return;
            }
            if (_ForbidsUndoCollectCnt > 0)
            {
                return;
            }
            // Opening a new step captures the current selection and discards the redo history.
            _curWriteStep = new UndoStep(_parentEditor.GetSelection());
            _RedoActions.Clear();
        }
        public void EndStep()
        {
            if (_EditOpersStarted <= 0)
            {
                return;
            }
            _EditOpersStarted--;
            if (_EditOpersStarted > 0)
            {
                return;
            }

            if (_ForbidsUndoCollectCnt > 0)
            {
                return;
            }
            if (_curWriteStep == null)
            {
                return;
            }
            _curWriteStep.FinalizeCollection(_parentEditor.GetSelection());
            // A step with no operations is dropped, but Changed is still raised.
            if (_curWriteStep.OpersCnt > 0)
            {
                _UndoActions.Push(_curWriteStep);
            }
            _curWriteStep = null;
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
        public void Add(UndoOperation oper)
        {
            if (_ForbidsUndoCollectCnt > 0)
            {
                return;
            }
            // Operations reported outside a StartStep and EndStep pair are ignored.
            if (_curWriteStep == null)
            {
                return;
            }
            _curWriteStep.AddUndoOperation(oper);
        }

        public event EventHandler Changed;
    }
}
