using System.Collections.Generic;
using System.Linq;

using GraphComponent.Editor;

namespace GraphComponent.Editor
{
    //one sample editing can require multiple signals editing
    //to make the whole operation one step in undo stack we create this structure
    internal class UndoEditStep
    {
        /// <summary>
        /// One step per user edit; it may hold several operations when the edit touches several
        /// signals.
        /// </summary>
        List<UndoEditOperation> _Operations = new List<UndoEditOperation>(10);
        public int OpersCnt { get { return _Operations.Count; } }

        UndoEditStack.EditTableSelection _BeforeSel;
        UndoEditStack.EditTableSelection _AfterSel = new UndoEditStack.EditTableSelection();

        public UndoEditStep(UndoEditStack.EditTableSelection selectionBefore)
        {
            _BeforeSel = selectionBefore;
        }

        //performs the action on the whole edit step
        public bool DoOperation(TableViewerControl editor)
        {
            // Operations are replayed in the order they were recorded, and a failing operation
            // stops the replay at once, so later operations are not applied and the selection is
            // not restored.
            for (int i = 0; i < _Operations.Count; i++)
                if (!_Operations[i].DoOperation(editor))
                    return false;

            // A NaN time means the selection is addressed by row index instead of by time.
            if (!double.IsNaN(_AfterSel.Time))
                editor.SetSelection(_AfterSel.Time, _AfterSel.Column);
            else
                editor.SetSelection(_AfterSel.Row, _AfterSel.Column);
            return true;
        }

        //performs undo on the whole edit step
        public bool UndoOperation(TableViewerControl editor)
        {
            // Undo runs in reverse order so each operation sees the state its own later operations
            // left behind.
            for (int i = _Operations.Count - 1; i >= 0; i--)
                if (!_Operations[i].UndoOperation(editor))
                    return false;

            if (!double.IsNaN(_BeforeSel.Time))
                editor.SetSelection(_BeforeSel.Time, _BeforeSel.Column);
            else
                editor.SetSelection(_BeforeSel.Row, _BeforeSel.Column);
            return true;
        }

        public void AddUndoOperation(UndoEditOperation operation)
        {
            // Once the after-selection is set the step is closed, and further operations are
            // dropped rather than mixed into a finished step.
            if (_AfterSel.IsInitialized)//edit already finalized from outside
                return;

            _Operations.Add(operation);
        }

        public void FinalizeCollection(UndoEditStack.EditTableSelection selectionAfter)
        {
            _AfterSel = selectionAfter;
        }
    }
}
