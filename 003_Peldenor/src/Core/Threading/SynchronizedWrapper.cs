/*
 * Gives scoped reader or writer locking on an arbitrary object. Wrap takes the lock that belongs
 * to the object, and Dispose releases it, so the intended use is a using block around the access.
 * Every wrapper for equal objects shares one ReaderWriterLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Peldenor.Core.Threading
{
    internal class SynchronizedWrapper : IDisposable
    {
        private static int _readLockAcquireTimeout = 5000;

        private static int _writeLockAcquireTimeout = 5000;

        private readonly object _obj;

        private readonly bool _write;

        /// <summary>
        /// Keys use the objects' Equals and GetHashCode, so equal objects share one lock; a null
        /// object makes the dictionary throw.
        /// </summary>
        private static Dictionary<object, ReaderWriterLock> _locks = new Dictionary<object, ReaderWriterLock>();

        private ReaderWriterLock _lock;

        public static int ReadLockAcquireTimeout
        {
            get
            {
                return _readLockAcquireTimeout;
            }
            set
            {
                _readLockAcquireTimeout = value;
            }
        }

        public static int WriteLockAcquireTimeout
        {
            get
            {
                return _writeLockAcquireTimeout;
            }
            set
            {
                _writeLockAcquireTimeout = value;
            }
        }

        public static SynchronizedWrapper Wrap(object obj)
        {
            return SynchronizedWrapper.Wrap(obj, false);
        }

        public static SynchronizedWrapper Wrap(object obj, bool write)
        {
            return new SynchronizedWrapper(obj, write);
        }

        private SynchronizedWrapper(object obj, bool write)
        {
            _obj = obj;
            _write = write;
            lock (_locks)
            {
                // The lookup and insert run under the dictionary's lock, so two threads wrapping
                // the same new object get the same ReaderWriterLock.
                if (!_locks.TryGetValue(obj, out _lock))
                {
                    _lock = _locks[obj] = new ReaderWriterLock();
                }
            }
            if (_write)
            {
                // The timeout, in milliseconds, is read at construction. When it runs out,
                // ReaderWriterLock throws ApplicationException and no wrapper is returned.
                _lock.AcquireWriterLock(_writeLockAcquireTimeout);
                return;
            }
            _lock.AcquireReaderLock(_readLockAcquireTimeout);
        }

        /// <summary>
        /// Releases the same kind of lock the constructor acquired.
        /// </summary>
        public void Dispose()
        {
            if (_write)
            {
                _lock.ReleaseWriterLock();
                return;
            }
            _lock.ReleaseReaderLock();
        }
    }
}
