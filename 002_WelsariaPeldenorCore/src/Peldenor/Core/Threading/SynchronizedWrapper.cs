using System;
using System.Collections.Generic;
using System.Threading;

namespace Peldenor.Core.Threading
{
    /// <summary>
    /// Provides a synchronization facilities for access for a generic logical
    /// object. Allows to specify read or write lock that can be shared or
    /// exlusive respectively.
    /// </summary>
    public class SynchronizedWrapper : IDisposable
    {
        private readonly ReaderWriterLock _lock;
        private readonly object _obj;
        private readonly bool _write;

        #region Settings

        /// <summary>
        /// Gets or sets timeout for read lock acquisition in milliseconds.
        /// </summary>
        public static int ReadLockAcquireTimeout
        {
            get { return _readLockAcquireTimeout; }
            set { _readLockAcquireTimeout = value; }
        }

        /// <summary>
        /// Gets or sets timeout for write lock acquisition in milliseconds.
        /// </summary>
        public static int WriteLockAcquireTimeout
        {
            get { return _writeLockAcquireTimeout; }
            set { _writeLockAcquireTimeout = value; }
        }

        #endregion

        /// <summary>
        /// Wraps the specified object for single-threaded access.
        /// </summary>
        /// <param name="obj">The object to wrap for synchronization.</param>
        /// <returns>Synchronized wrapper for the logical object.</returns>
        public static SynchronizedWrapper Wrap(object obj)
        {
            return SynchronizedWrapper.Wrap(obj, false);
        }

        /// <summary>
        /// Wraps the specified object for single-threaded access.
        /// </summary>
        /// <param name="obj">The object to wrap for synchronization.</param>
        /// <param name="write">Specifies whether the object is writable (True) or readonly (False).</param>
        /// <returns>Synchronized wrapper for the logical object.</returns>
        public static SynchronizedWrapper Wrap(object obj, bool write)
        {
           return new SynchronizedWrapper(obj, write);
        }

        private static int _readLockAcquireTimeout = 5000;
        private static int _writeLockAcquireTimeout = 5000;

        /// <summary>
        /// Holds one lock per wrapped object, keyed by the object's equality, so equal objects
        /// share a lock. Entries are never removed.
        /// </summary>
        private static Dictionary<object, ReaderWriterLock> _locks = new Dictionary<object, ReaderWriterLock>();

        private SynchronizedWrapper(object obj, bool write)
        {
            _obj = obj;
            _write = write;
            // The map is shared across threads, so the lookup and insert are done together under
            // this lock.
            lock (_locks)
            {
                if (!_locks.TryGetValue(obj, out _lock))
                {
                    _lock = _locks[obj] = new ReaderWriterLock();
                }
            }
            if (_write)
            {
                // On timeout, ReaderWriterLock throws ApplicationException and the constructor
                // fails, so there is nothing to dispose.
                _lock.AcquireWriterLock(_writeLockAcquireTimeout);
            }
            else
            {
                _lock.AcquireReaderLock(_readLockAcquireTimeout);
            }
        }

        /// <summary>
        /// Must be called exactly once, on the thread that acquired the lock, because
        /// ReaderWriterLock has thread affinity.
        /// </summary>
        public void Dispose()
        {
            if (_write)
            {
                _lock.ReleaseWriterLock();
            }
            else
            {
                _lock.ReleaseReaderLock();
            }
        }
    }
}
