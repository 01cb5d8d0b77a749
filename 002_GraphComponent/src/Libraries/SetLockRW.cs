/*
 * Holds a read or write lock on a shared ReaderWriterLockSlim from construction until Dispose, so
 * a using block scopes the lock.
 */
using System;

namespace Libraries
{
    public class SetLockRW : IDisposable
    {
        System.Threading.ReaderWriterLockSlim _locker;
        Access _access;
        bool _disposed;
        /// <summary>
        /// Any Access other than Read takes the write lock.
        /// </summary>
        public SetLockRW(System.Threading.ReaderWriterLockSlim locker, Access access) { _locker = locker; _access = access; if (_access == Access.Read) { _locker.EnterReadLock(); } else { _locker.EnterWriteLock(); } }
        /// <summary>
        /// The _disposed flag makes repeat calls no-ops, so the lock is exited only once.
        /// </summary>
        public void Dispose(){if (_disposed) { return; } _disposed = true; GC.SuppressFinalize(this); if (_access == Access.Read) { _locker.ExitReadLock(); } else { _locker.ExitWriteLock(); } }	~SetLockRW() { }

        public enum Access { Read, Write };
    }
}
