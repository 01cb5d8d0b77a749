/*
 * Runs cancelable operations one at a time, in FIFO order, on one background thread, while the
 * caller may wait up to a timeout for each to finish. For a given control at most one operation is
 * queued: a new one replaces the pending one, and the running one is flagged to abort. If the
 * caller stops waiting before an operation finishes, the worker later calls that operation's
 * timeoutAction, unless it was aborted. Each OperationElem's wait handle is reference-counted
 * between the queue or worker and any waiting caller, and is closed when the last reference goes.
 * Dispose stops the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Libraries.Signals
{
    public class AbortFlag
    {
        /// <summary>
        /// Operations poll this flag. It is volatile so a write from another thread is seen by the
        /// worker.
        /// </summary>
        public volatile bool Aborted = false;
    }

    public class SeparateThreadDataUpdater : IDisposable
    {
        public delegate void CancelableOperation(AbortFlag flag);

        class OperationElem : IEquatable<OperationElem>
        {
            /// <summary>
            /// GUIThrDetached means the waiting caller timed out; SeparThreadReady means the
            /// operation has finished.
            /// </summary>
            enum GUIWaitResult { Processing = 0, GUIThrDetached, SeparThreadReady }
            public readonly System.Windows.Forms.Control Ctrl;
            readonly CancelableOperation Operation;
            readonly System.Windows.Forms.MethodInvoker TimeoutAction;
            readonly AbortFlag _AbortFlag = new AbortFlag();
            readonly ManualResetEvent _WaitHandle;
            /// <summary>
            /// Starts at 1 for the queue and worker; each WaitEnd in progress adds one, so the
            /// handle is not closed while someone waits on it.
            /// </summary>
            volatile int _waitHandleRefCnt;
            volatile GUIWaitResult OperationState;
            volatile bool _disposed;

            public void AddWaitHandleRef()
            {
                lock (this) ++_waitHandleRefCnt;
            }
            public void ReleaseWaitHandleRef()
            {
                lock (this)
                {
                    --_waitHandleRefCnt;
                    if (_waitHandleRefCnt <= 0)
                        _Dispose();
                }
            }

            public OperationElem(System.Windows.Forms.Control control, CancelableOperation operation, System.Windows.Forms.MethodInvoker timeoutAction)
            {
                this.Ctrl = control; this.Operation = operation; this.TimeoutAction = timeoutAction;
                this.OperationState = GUIWaitResult.Processing;
                _WaitHandle = new ManualResetEvent(false);
                _waitHandleRefCnt = 1;
            }
            /// <summary>
            /// A key-only instance for Find: no wait handle, already disposed and ready, so it must
            /// never be waited on or executed.
            /// </summary>
            public OperationElem(System.Windows.Forms.Control control)
            {
                this.Ctrl = control; Operation = null; TimeoutAction = null;
                this._disposed = true;
                OperationState = GUIWaitResult.SeparThreadReady;
                _WaitHandle = null;
                _waitHandleRefCnt = 0;
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Matches by the controls' window handles, so a null control never matches and
            /// control-less operations never replace each other.
            /// </summary>
            public bool Equals(OperationElem other)
            {
                if (other.Ctrl == null || Ctrl == null) return false;
                return other.Ctrl.Handle == Ctrl.Handle;
            }

            void _Dispose()
            {
                _disposed = true;
                _WaitHandle.Close();
                GC.SuppressFinalize(this);
            }
            ~OperationElem()
            {
            }

            /// <summary>
            /// Returns true at once if already finished. Otherwise it waits, then marks the
            /// operation detached if it is still running, so that the worker will call
            /// timeoutAction. The WaitOne result is ignored; the state alone decides the return
            /// value.
            /// </summary>
            public bool WaitEnd(TimeSpan timeout)
            {
                lock (this)
                {
                    if (OperationState == GUIWaitResult.SeparThreadReady) return true;
                    ++_waitHandleRefCnt;
                }
                _WaitHandle.WaitOne(timeout);
                lock (this)
                {
                    if (OperationState == GUIWaitResult.Processing) OperationState = GUIWaitResult.GUIThrDetached;
                    ReleaseWaitHandleRef();
                    return OperationState == GUIWaitResult.SeparThreadReady;
                }
            }
            public bool IsActive()
            { return OperationState != GUIWaitResult.SeparThreadReady; }
            public void AbortAsync()
            {
                _AbortFlag.Aborted = true;
            }

            public void ExecuteOperation()
            {
                try
                {
                    // Exceptions from the operation and from timeoutAction are swallowed so the
                    // worker thread keeps running.
                    Operation(_AbortFlag);
                }
                catch { }
                bool rasterize = false;
                lock (this)
                {
                    // The signal and the state change happen under the same lock that WaitEnd
                    // takes after its wait, so the caller sees a consistent result.
                    _WaitHandle.Set();
                    // The state is not Processing only when the caller gave up waiting.
                    if (OperationState != GUIWaitResult.Processing) rasterize = true;
                    OperationState = GUIWaitResult.SeparThreadReady;
                }
                // Skipped after an abort, because a replacing operation or an explicit abort made
                // the result obsolete.
                if (!_AbortFlag.Aborted && rasterize)
                    try
                    {
                        TimeoutAction();
                    }
                    catch { }
            }
        }

        /// <summary>
        /// The operation the worker is executing. It is read under the lock by AddOperation and
        /// AbortOperationsFor.
        /// </summary>
        OperationElem _CurOperation;
        readonly System.Collections.Generic.LinkedList<OperationElem> _Queue = new LinkedList<OperationElem>();
        /// <summary>
        /// Auto-reset: one Set wakes the worker once, and the worker then drains the whole queue.
        /// </summary>
        readonly AutoResetEvent _ThreadCmdReadyEvent = new AutoResetEvent(false);
        readonly Thread _UpdateThread;

        public SeparateThreadDataUpdater()
        {
            this._UpdateThread = new Thread(this._UpdateThreadRoutine);
            this._UpdateThread.Name = "GraphControl.PointsRasterizerThread";
            _UpdateThread.Start();
        }

        volatile bool _disposed;
        void _UpdateThreadRoutine()
        {
            while (!this._disposed)
            {
                // Each signal drains the queue. After running an operation the worker drops the
                // queue's reference to its wait handle.
                this._ThreadCmdReadyEvent.WaitOne();
                while (true)
                {
                    OperationElem op = null;
                    lock (this)
                    {
                        this._CurOperation = null;
                        // Dispose sets the flag and then signals, so the worker leaves here
                        // without running the remaining queued operations.
                        if (this._disposed) return;
                        if (this._Queue.Count == 0) break;
                        op = this._Queue.First.Value;
                        this._Queue.RemoveFirst();
                        _CurOperation = op;
                    }
                    op.ExecuteOperation();
                    op.ReleaseWaitHandleRef();
                }
            }
        }

        /// <returns>Return false if operation timeout exceeded</returns>
        public bool AddOperation(System.Windows.Forms.Control control, CancelableOperation operation, TimeSpan execTimeout, System.Windows.Forms.MethodInvoker timeoutAction)
        {
            // Returns true without running anything after Dispose. A null control always appends.
            // Otherwise a pending operation for the same control is dropped without ever running,
            // and the timeout becomes zero. Returns false when the caller did not see completion,
            // in which case timeoutAction runs later on the worker.
            OperationElem op = null;
            lock (this)
            {
                if (this._disposed) return true;
                op = new OperationElem(control, operation, timeoutAction);
                if (control == null)
                {
                    this._Queue.AddLast(op);
                    this._ThreadCmdReadyEvent.Set();
                }
                else
                {
                    LinkedListNode<OperationElem> node = this._Queue.Find(op);
                    if (node != null)
                    {
                        node.Value.ReleaseWaitHandleRef();
                        node.Value = op;
                        // A zero timeout makes WaitEnd mark the new operation detached at once, so
                        // its result arrives through timeoutAction instead of blocking the caller.
                        execTimeout = TimeSpan.FromMilliseconds(0);
                    }
                    else this._Queue.AddLast(op);
                    this._ThreadCmdReadyEvent.Set();

                    // Compares controls by reference, while Find above matches by window handle.
                    if (this._CurOperation != null && this._CurOperation.Ctrl == control && this._CurOperation.IsActive())
                    {
                        this._CurOperation.AbortAsync();
                        execTimeout = TimeSpan.FromMilliseconds(0);
                    }
                }
            }
            return op.WaitEnd(execTimeout);
        }
        /// <summary>
        /// Removes the pending operation for the control and flags the running one to abort; it
        /// does not wait for it to stop.
        /// </summary>
        public void AbortOperationsFor(System.Windows.Forms.Control control)
        {
            lock (this)
            {
                if (this._disposed) return;
                OperationElem op = new OperationElem(control);
                LinkedListNode<OperationElem> node = this._Queue.Find(op);
                if (node != null)
                {
                    node.Value.ReleaseWaitHandleRef();
                    this._Queue.Remove(node);
                }

                if (this._CurOperation != null && this._CurOperation.Ctrl == control && this._CurOperation.IsActive())
                {
                    this._CurOperation.AbortAsync();
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Sets the flag under the lock, wakes the worker, waits up to 5 seconds for it to exit and
        /// aborts the thread if it has not, then closes the event.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (this._disposed) return;
                this._disposed = true;
            }
            this._ThreadCmdReadyEvent.Set();
            if (!this._UpdateThread.Join(5000)) this._UpdateThread.Abort();
            this._ThreadCmdReadyEvent.Close();
        }

        #endregion
    }
}
