using System.Collections.Generic;

namespace GraphComponent.Editor
{
    class UndoEditStack
    {
        readonly TableViewerControl _parentEditor;
        
        /// <summary>
        /// Nesting counter. While it is above zero, edits are not recorded, so changes made by
        /// replaying undo or redo do not create new steps.
        /// </summary>
        int _ForbidsUndoCollectCnt = 0;
        void _ForbidUndoCollect()
        {
            _ForbidsUndoCollectCnt++;
        }
        /// <summary>
        /// Never drops below zero, so an unmatched call cannot leave recording blocked.
        /// </summary>
        void _AdmitUndoCollect()
        {
            if (_ForbidsUndoCollectCnt > 0)
            {
                _ForbidsUndoCollectCnt--;
            }
        }

        Stack<UndoEditStep> _UndoActions = new Stack<UndoEditStep>(100);
        Stack<UndoEditStep> _RedoActions = new Stack<UndoEditStep>(10);
        UndoEditStep _curWriteStep;

        public int UndoCount { get { return _UndoActions.Count; } }
        public int RedoCount { get { return _RedoActions.Count; } }

        /// <summary>
        /// Registers itself as the editor's UndoStack.
        /// </summary>
        public UndoEditStack(TableViewerControl editor)
        {
            _parentEditor = editor;
            _parentEditor.UndoStack = this;
        }
        public bool RedoOperation(TableViewerControl editor)
        {
            if (_RedoActions.Count == 0)
            {
                return false;
            }
            bool result = true;
            _ForbidUndoCollect();
            UndoEditStep stepToRedo = _RedoActions.Pop();
            // On failure both stacks are cleared, because the history no longer matches the
            // signals.
            if (!stepToRedo.DoOperation(editor))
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
            if (OnStackChanged != null)
            {
                OnStackChanged();
            }
            return result;
        }
        public bool UndoOperation(TableViewerControl editor)
        {
            if (_UndoActions.Count == 0)
            {
                return false;
            }
            bool result = true;
            _ForbidUndoCollect();
            UndoEditStep stepToUndo = _UndoActions.Pop();
            if (!stepToUndo.UndoOperation(editor))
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
            if (OnStackChanged != null)
            {
                OnStackChanged();
            }
            return result;
        }

        int _EditOpersStarted;
        /// <summary>
        /// Nested starts are counted. Only the outermost start opens a step and records the
        /// starting selection.
        /// </summary>
        public void StartEditStep()
        {
            _EditOpersStarted++;
            if (_EditOpersStarted > 1)
            {
                return;
            }
            if (_ForbidsUndoCollectCnt > 0)
            {
                return;
            }
            EditTableSelection startSelection = new EditTableSelection();
            _parentEditor.GetSelection(out startSelection.Time, out startSelection.Row, out startSelection.Column);
            _curWriteStep = new UndoEditStep(startSelection);
            // A new edit discards everything that could have been redone.
            _RedoActions.Clear();
        }
        public void EndEditStep()
        {
            // An end without a matching start is ignored.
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
            EditTableSelection endSelection = new EditTableSelection();
            _parentEditor.GetSelection(out endSelection.Time, out endSelection.Row, out endSelection.Column);
            _curWriteStep.FinalizeCollection(endSelection);
            // A step with no recorded operations is dropped and never reaches the undo stack.
            if (_curWriteStep.OpersCnt > 0)
            {
                _UndoActions.Push(_curWriteStep);
            }
            _curWriteStep = null;
            if (OnStackChanged != null)
            {
                OnStackChanged();
            }
        }
        /// <summary>
        /// Operations added outside an open step, or while recording is blocked, are discarded.
        /// </summary>
        public void AddUndoOperation(UndoEditOperation oper)
        {
            if (_ForbidsUndoCollectCnt > 0)
            {
                return;
            }
            if (_curWriteStep == null)
            {
                return;
            }
            _curWriteStep.AddUndoOperation(oper);
        }

        public delegate void AbstractEvent();
        public event AbstractEvent OnStackChanged;
        internal class EditTableSelection
        {
            public double Time = double.NaN;
            public long Row = -1;
            public int Column = -1;
            public bool IsInitialized
            {
                get
                {
                    // True once any of the three fields differs from its unset default.
                    return (!double.IsNaN(Time)) || (Row != -1) || (Column != -1);
                }
            }
        }
    }
}
