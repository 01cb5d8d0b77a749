/*
 * Runs queued cancelable operations one at a time on a dedicated background thread, while the
 * calling thread waits for each one up to a timeout. AddOperation keeps at most one pending
 * operation per control, replacing an older one and aborting a running one for the same control,
 * then blocks in WaitEnd. The worker loop dequeues, executes and releases each element. Each
 * element's wait handle is reference-counted between the worker and any waiter. If a caller stops
 * waiting before completion, the element's timeout callback runs on the worker once the operation
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

namespace GraphComponent.Helpers
{
    class SeparateThreadDataUpdater : IDisposable
    {
        readonly LinkedList<OperationElem> _Queue = new LinkedList<OperationElem>();
        /// <summary>
        /// Wakes the worker; as an auto-reset event, several Set calls before a wait count once,
        /// which is why the worker drains the whole queue per wake-up.
        /// </summary>
        readonly AutoResetEvent _ThreadCmdReadyEvent = new AutoResetEvent(false);

        public SeparateThreadDataUpdater()
        {
            _UpdateThread = new Thread(_UpdateThreadRoutine);
            _UpdateThread.Name = "GraphControl.PointsRasterizerThread";
            _UpdateThread.Start();
        }

        // Blocks until operation ends or timeout time passes
        // Returns true if operation ends in specified time
        public bool AddOperation(Control control, CancelableOperation operation,
            TimeSpan execTimeout, MethodInvoker timeoutAction)
        {
            OperationElem op = null;
            lock (this)
            {
                if (_disposed)
                    return true;

                op = new OperationElem(control, operation, timeoutAction);
                if (control != null)
                {
                    // Find matches through OperationElem.Equals, that is by the control's window
                    // handle, so a newer request replaces the pending one in place and keeps its
                    // queue position.
                    var elem = _Queue.Find(op);
                    if (elem != null)
                    {
                        // The replaced element will never run, so the reference the worker would
                        // have released is dropped here.
                        elem.Value.ReleaseWaitHandleRef();
                        elem.Value = op;
                        // Zero timeout, so the caller does not block after superseding another
                        // pending request for the same control.
                        execTimeout = TimeSpan.FromMilliseconds(0);
                    }
                    else
                        _Queue.AddLast(op);
                    _ThreadCmdReadyEvent.Set();

                    if (_CurOperation != null && _CurOperation.Ctrl == control && _CurOperation.IsActive())
                    {
                        // Cancellation is cooperative: this only sets the flag handed to the
                        // running operation, and the caller again does not wait.
                        _CurOperation.AbortAsync();
                        execTimeout = TimeSpan.FromMilliseconds(0);
                    }
                }
                else
                {
                    _Queue.AddLast(op);
                    _ThreadCmdReadyEvent.Set();
                }
            }

            return op.WaitEnd(execTimeout);
        }
        public void AbortOperationsFor(Control control)
        {
            lock (this)
            {
                if (_disposed)
                    return;

                var op = new OperationElem(control);
                var elem = _Queue.Find(op);
                if (elem != null)
                {
                    elem.Value.ReleaseWaitHandleRef();
                    _Queue.Remove(elem);
                }

                if (_CurOperation != null && _CurOperation.Ctrl == control && _CurOperation.IsActive())
                    _CurOperation.AbortAsync();
            }
        }

        /// <summary>
        /// Element being executed by the worker, or null; read and written only under the instance
        /// lock so callers can abort it.
        /// </summary>
        OperationElem _CurOperation;

        public delegate void CancelableOperation(AbortFlag flag);

        class OperationElem : IEquatable<OperationElem>
        {
            public readonly Control Ctrl;

            readonly CancelableOperation Operation;
            readonly MethodInvoker TimeoutAction;

            readonly ManualResetEvent _WaitHandle;
            /// <summary>
            /// Starts at 1 for the worker side; WaitEnd adds one for the duration of a wait, and
            /// the handle is closed when the count reaches zero.
            /// </summary>
            volatile int _waitHandleRefCnt;

            enum GUIWaitResult { Processing, GUIThrDetached, SeparThreadReady }
            /// <summary>
            /// Processing until the worker finishes; GUIThrDetached once a waiter timed out first,
            /// which makes ExecuteOperation call TimeoutAction; SeparThreadReady after completion.
            /// </summary>
            volatile GUIWaitResult OperationState;
            volatile bool _disposed;
            readonly AbortFlag _AbortFlag = new AbortFlag();
            
            public void AddWaitHandleRef()
            {
                lock (this)
                {
                    _waitHandleRefCnt++;
                }
            }
            public void ReleaseWaitHandleRef()
            {
                lock (this)
                {
                    _waitHandleRefCnt--;
                    if (_waitHandleRefCnt <= 0)
                        _Dispose();
                }
            }

            public OperationElem(Control control, CancelableOperation operation, MethodInvoker timeoutAction)
            {
                Ctrl = control;
                Operation = operation;
                TimeoutAction = timeoutAction;
                OperationState = GUIWaitResult.Processing;
                _WaitHandle = new ManualResetEvent(false);

                _waitHandleRefCnt = 1;
            }
            /// <summary>
            /// Builds a search key only: it owns no wait handle and reports itself as already
            /// finished.
            /// </summary>
            public OperationElem(Control control)
            {
                Ctrl = control;
                Operation = null;
                TimeoutAction = null;

                _disposed = true;
                OperationState = GUIWaitResult.SeparThreadReady;
                _WaitHandle = null;
                _waitHandleRefCnt = 0;

                GC.SuppressFinalize(this);
            }

            public bool Equals(OperationElem other)
            {
                if (other.Ctrl == null || Ctrl == null)
                    return false;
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

            public bool WaitEnd(TimeSpan timeout)
            {
                lock (this)
                {
                    if (OperationState == GUIWaitResult.SeparThreadReady)
                        return true;
                    // Holding a reference keeps the worker's release after execution from closing
                    // the handle while this thread waits on it.
                    _waitHandleRefCnt++;
                }
                
                _WaitHandle.WaitOne(timeout);

                lock (this)
                {
                    // Still running after the wait: the caller gives up, and the worker will later
                    // run TimeoutAction.
                    if (OperationState == GUIWaitResult.Processing)
                        OperationState = GUIWaitResult.GUIThrDetached;
                    ReleaseWaitHandleRef();

                    return OperationState == GUIWaitResult.SeparThreadReady;
                }
            }

            public bool IsActive() { return OperationState != GUIWaitResult.SeparThreadReady; }

            public void AbortAsync() { _AbortFlag.Aborted = true; }

            public void ExecuteOperation()
            {
                // Exceptions from the operation are swallowed so that the handle is still set and
                // the worker keeps running.
                try { Operation(_AbortFlag); }
                catch { }

                var cbNotified = false;
                lock (this)
                {
                    _WaitHandle.Set();
                    if (OperationState != GUIWaitResult.Processing)
                        cbNotified = true;
                    OperationState = GUIWaitResult.SeparThreadReady;
                }

                // TimeoutAction runs on the worker thread, and only when the caller had already
                // stopped waiting and the operation was not aborted.
                if (!_AbortFlag.Aborted && cbNotified)
                    try { TimeoutAction(); }
                    catch { }
            }
        }

        #region IDispose
        void _UpdateThreadRoutine()
        {
            while (!_disposed)
            {
                _ThreadCmdReadyEvent.WaitOne();
                while (true)
                {
                    OperationElem op = null;
                    lock (this)
                    {
                        // Cleared before each dequeue so that an element is never reported as
                        // current after it finished.
                        _CurOperation = null;
                        if (_disposed)
                            return;

                        if (_Queue.Count == 0)
                            break;

                        op = _Queue.First.Value;
                        _Queue.RemoveFirst();
                        _CurOperation = op;
                    }

                    op.ExecuteOperation();
                    // Drops the reference taken at construction; the handle closes here unless a
                    // waiter still holds one.
                    op.ReleaseWaitHandleRef();
                }
            }
        }
        readonly Thread _UpdateThread;
        public void Dispose()
        {
            lock (this)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }

            _ThreadCmdReadyEvent.Set();

            // The worker gets five seconds to finish its current operation before the thread is
            // aborted; elements still queued are not executed.
            if (!_UpdateThread.Join(5000))
                _UpdateThread.Abort();
            _ThreadCmdReadyEvent.Close();
        }
        volatile bool
            _disposed;
        #endregion
    }
}
