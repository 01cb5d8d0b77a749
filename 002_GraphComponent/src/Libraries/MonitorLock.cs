using System;
using System.Threading;

namespace Libraries
{
	/// <summary>
	/// Holds the monitor of an object from construction to Dispose, for use in a using block;
	/// throws TimeoutException when the lock is not taken within the timeout (-1 waits forever).
	/// </summary>
	public sealed class MonitorLock : IDisposable
	{
		private readonly object _lockObject;
		private bool _taken;

		public MonitorLock(object lockObject, int millisecondsTimeout)
		{
			_lockObject = lockObject;
			Monitor.TryEnter(lockObject, millisecondsTimeout, ref _taken);
			if (!_taken)
				throw new TimeoutException("Lock is not taken in time");
		}

		public void Dispose()
		{
			if (!_taken)
				return;
			_taken = false;
			Monitor.Exit(_lockObject);
		}
	}
}
