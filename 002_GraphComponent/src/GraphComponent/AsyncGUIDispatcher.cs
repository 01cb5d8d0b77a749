using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GraphComponent
{
	/// <summary>
	/// Provides an easy asynchronous video driven operation callback mechanism.
	/// </summary>
	/// <remarks>an instance of this class is Disposable.</remarks>
	/// <seealso cref="System.IDisposable"></seealso>
	public class AsyncGUIDispatcher : IDisposable
	{
		#region Private Class ExecObj
		// class for storing execution results information
		private class ExecObj
		{
			public readonly IAsyncResult AsyncRes;
			public ExecObj(IAsyncResult res)
			{
				AsyncRes = res;
			}
		}
		#endregion Private Class ExecObj

		private readonly Queue<ExecObj> _Queue = new Queue<ExecObj>(10);
		private readonly Control _control;
		private bool _disposed;

		/// <summary>
		/// <para>
		/// Initializes a new instance of the <see cref="AsyncGUIDispatcher"/> class.
		/// </para>
		/// </summary>
		/// <param name="control">
		/// The <see cref="Form"/> windows control that provides the BeginInvoke and EndInvoke
		/// facility (or any other <see cref="Control"/> since those two are the most general members
		/// that one could expect.
		/// </param>
		public AsyncGUIDispatcher(Control control)
		{
			_control = control;
		}

		/// <summary>
		/// <para>
		/// Shedules a specific <paramref name="method"/> to be invoked later in the application
		/// context (peroperly delayed in video world).
		/// </para>
		/// </summary>
		/// <param name="method">
		/// The method to be called.
		/// </param>
		public void CallAsync(MethodInvoker method)
		{
			CallAsync(method, false);
		}

		/// <summary>
		/// <para>
		/// Shedules a specific <paramref name="method"/> to be invoked later in the application
		/// context (peroperly delayed in video world).
		/// </para>
		/// </summary>
		/// <param name="method">
		/// The method to be called.
		/// </param>
		/// <param name="forcePostPone">
		/// If set to <c>true</c> the method to be called will not be called
		/// immediately even the window is not currently in a state requiring invokation.
		/// </param>
		public void CallAsync(MethodInvoker method, bool forcePostPone)
		{
			// The lock is on the instance itself, so IsQueueEmpty, Dispose and this method share
			// one guard.
			lock (this)
			{
				if (_disposed) return; // skip ...
				// Without a window handle, BeginInvoke cannot post a message, so the call is
				// dropped silently.
				if (!_control.IsHandleCreated) 
				{
					return; // skip ...
				}
				// Finished calls are removed at the front of the queue on each call, so completed
				// entries do not pile up.
				_CleanUp();  // to avoid memory leaking
				if (forcePostPone || _control.InvokeRequired)
				{
					// Each IAsyncResult is kept so that its EndInvoke can be called later, either
					// in _CleanUp or in Dispose.
					_Queue.Enqueue(new ExecObj(_control.BeginInvoke(method)));
					return;
				}
				// continue by calling synchronously
			}
			// This runs outside the lock, so a method that calls back into this dispatcher does
			// not run while it is held.
			method();
		}

		/// <summary>
		/// Checks if there's any scheduled method that needs to be called.
		/// </summary>
		/// <returns>
		/// <c>true</c> if there are no methods to be invoked; otherwise <c>false</c>
		/// </returns>
		public bool IsQueueEmpty()
		{
			lock (this)
			{
				_CleanUp();
				return (_Queue.Count == 0);
			}
		}

		// (must be called within the locked section!)
		private void _CleanUp()
		{
			// Only leading completed entries are taken. A finished call behind an unfinished one
			// waits until that one completes.
			while (_Queue.Count > 0 && _Queue.Peek().AsyncRes.IsCompleted)
			{
				try
				{
					_control.EndInvoke(_Queue.Dequeue().AsyncRes);
				}
#pragma warning disable 168
				catch (Exception e)
#pragma warning restore 168
				{
					// just release OS resources (not interested in getting EndInvoke result)
					// An exception might occur if the parent window was already destroyed.
				}
			}
		}

		/// <summary>
		/// <para>
		/// Cleans up those objects that still need to be checked or waited upon.
		/// </para>
		/// </summary>
		/// <example>
		/// This sample shows a dispatcher used by a control to first unconditionally wait
		/// for all scheduled methods to finish and the remove every objects from the list.
		/// <code>
		/// 	queue.Dispose();
		/// </code>
		/// </example>
		public void Dispose()
		{
			ExecObj[] pending;
			lock (this)
			{
				if (_disposed) return;
				_disposed = true;
				_CleanUp();
				pending = _Queue.ToArray();
				_Queue.Clear();
			}
			foreach (ExecObj execObj in pending)
			{
				try
				{
					// The message loop is pumped once before EndInvoke, which then blocks
					// until the posted call has run.
					if (!execObj.AsyncRes.IsCompleted)
					{
						// window passes messages to other threads
						Application.DoEvents();	
					}
					_control.EndInvoke(execObj.AsyncRes);
				}
#pragma warning disable 168
				catch (Exception e)
#pragma warning restore 168
				{
					// just release OS resources (not interested in getting EndInvoke result)
					// An exception might occur if the parent window was already destroyed.
				}
			}
		}
	}
}
