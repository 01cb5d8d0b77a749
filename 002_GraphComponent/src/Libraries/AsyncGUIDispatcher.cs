/*
 * Runs delegates against a WinForms control. A call from the control's own thread runs at once;
 * otherwise it is posted with BeginInvoke and its result kept in a queue. Each new call and
 * IsQueueEmpty first end finished calls from the queue front, and Dispose drains the rest. Calls
 * made after disposal, or before the control has a handle, are dropped without running.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Libraries
{
	public class AsyncGUIDispatcher : IDisposable
	{
		public AsyncGUIDispatcher(Control control)
		{
			_control = control;
		}

		public void CallAsync(MethodInvoker method)
		{
			CallAsync(method, false);
		}

		public void CallAsync(MethodInvoker method, bool forcePostPone)
		{
			lock (this) {
				if (_disposed) return;
				if (!_control.IsHandleCreated) return;
				_CleanUp();
				if (forcePostPone || _control.InvokeRequired) {
					_Queue.Enqueue(new ExecObj(_control.BeginInvoke(method)));
					return;
				}
			}
			method();
		}

		public bool IsQueueEmpty()
		{
			lock (this) {
				_CleanUp();
				return _Queue.Count == 0;
			}
		}

		private void _CleanUp()
		{
			while (_Queue.Count > 0) {
				// Stops at the first unfinished call, so finished calls behind it stay queued
				// until it completes.
				if (!_Queue.Peek().AsyncRes.IsCompleted) break;
				try {
					_control.EndInvoke(_Queue.Dequeue().AsyncRes);
				} catch (Exception) {
					// ignore
				}
			}
		}

		public void Dispose()
		{
			Queue<ExecObj> pending;
			lock (this) {
				if (_disposed) return;
				_disposed = true;
				_CleanUp();
				pending = new Queue<ExecObj>(_Queue);
				_Queue.Clear();
			}
			while (pending.Count > 0) {
				try {
					ExecObj eo = pending.Dequeue();
					// Processes pending window messages once before EndInvoke waits for this call
					// to finish.
					if (!eo.AsyncRes.IsCompleted) Application.DoEvents();
					_control.EndInvoke(eo.AsyncRes);
				} catch (Exception) {
					// ignore
				}
			}
		}

		private class ExecObj
		{
			public readonly IAsyncResult AsyncRes;

			public ExecObj(IAsyncResult res)
			{
				AsyncRes = res;
			}
		}

		private readonly Control _control;
		private bool _disposed;
		private readonly Queue<ExecObj> _Queue = new Queue<ExecObj>(10);
	}
}
