/*
 * Scopes a ReaderWriterLock to a using block: the constructor blocks until it holds a reader or
 * writer lock on the caller's lock object, and Dispose releases the matching kind.
 */
using System;
using System.Threading;

namespace GraphComponent.Helpers
{
    public class SetLockRW : IDisposable
    {
        ReaderWriterLock _locker;
        public enum Access
        {
            Read,
            Write
        }
        /// <summary>
        /// Fixed at construction so Dispose releases the same kind of lock that was acquired.
        /// </summary>
        Access _access;

        bool _disposed = false;

        /// <summary>
        /// Init the lock, wait for access if needed
        /// </summary>
        /// <param name="locker">ReaderWriterLock class variable</param>
        /// <param name="access">Read / Write enum access</param>
        public SetLockRW(ReaderWriterLock locker, Access access)
        {
            _locker = locker;
            _access = access;

            if (_access == Access.Read)
            {                
                // Timeout.Infinite waits with no limit, so the constructor returns only once the
                // lock is held.
                _locker.AcquireReaderLock(Timeout.Infinite);
            }
            else
            {
                _locker.AcquireWriterLock(Timeout.Infinite);
            }
        }


        /// <summary>
        /// Remove lock
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            GC.SuppressFinalize(this);

            if (_access == Access.Read)
            {
                _locker.ReleaseReaderLock();
            }
            else
            {
                _locker.ReleaseWriterLock();
            }
        }

        ~SetLockRW()
        {
        }
    }
}
