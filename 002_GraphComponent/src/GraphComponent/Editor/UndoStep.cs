using System.Collections.Generic;

namespace GraphComponent.Editor.Undo
{
    //one sample editing can require multiple signals editing
    //to make the whole operation one step in undo stack we create this structure
    internal class UndoStep
    {
        /// <summary>
        /// One step per user edit; it may hold several operations when the edit touches several
        /// signals.
        /// </summary>
        List<UndoOperation> _Operations = new List<UndoOperation>(10);
        public int OpersCnt { get { return _Operations.Count; } }

        TableViewerControl.Selection _BeforeSel;
        TableViewerControl.Selection _AfterSel = new TableViewerControl.Selection();

        public UndoStep(TableViewerControl.Selection selectionBefore)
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
                if (!_Operations[i].Do())
                    return false;

            // The selection is addressed by time, or by row index when its time is NaN.
            editor.SetSelection(_AfterSel);
            return true;
        }

        //performs undo on the whole edit step
        public bool UndoOperation(TableViewerControl editor)
        {
            // Undo runs in reverse order so each operation sees the state its own later operations
            // left behind.
            for (int i = _Operations.Count - 1; i >= 0; i--)
                if (!_Operations[i].Undo())
                    return false;

            editor.SetSelection(_BeforeSel);
            return true;
        }

        public void AddUndoOperation(UndoOperation operation)
        {
            // Once the after-selection is set the step is closed, and further operations are
            // dropped rather than mixed into a finished step.
            if (_AfterSel.IsInitialized)//edit already finalized from outside
                return;

            _Operations.Add(operation);
        }

        public void FinalizeCollection(TableViewerControl.Selection selectionAfter)
        {
            _AfterSel = selectionAfter;
        }
    }
}
