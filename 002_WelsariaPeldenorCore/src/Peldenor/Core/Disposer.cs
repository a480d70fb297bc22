/*
 * Disposes lists of IDisposable objects on the thread that owns a WPF DispatcherObject or a
 * Windows Forms ISynchronizeInvoke target. The Dispose overloads block until the work is done,
 * while the DisposeAsync overloads queue it. Each public entry point validates its arguments,
 * returns at once on an empty list and marshals to the owner thread when needed. All paths end in
 * Dispose(IList), which disposes every non-null item through Dispose(IDisposable) and then clears
 * the list. The async variants go through HandleDispose, which hands any failure to the caller's
 * error handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime;
using System.Threading;
using System.Windows.Threading;

namespace Peldenor.Core
{
    public static class Disposer
    {
        /// <summary>
        /// Disposes a disposable object attached to a DispatcherObject if the current thread
        /// is the same as the one of the DispatcherObject, otherwise it dispatches to Dispose
        /// method on the DispatcherObject.
        /// </summary>
        /// <param name="dispatchable">The dispatchable object.</param>
        /// <param name="disposables">The disposables.</param>
        public static void Dispose(this DispatcherObject dispatchable, IList<IDisposable> disposables)
        {
            if (dispatchable == null)
                throw new ArgumentNullException("dispatchable");

            if (disposables == null)
                throw new ArgumentNullException("disposables");

            // An empty list needs no dispatch, so no thread switch is made for it.
            if (disposables.Count > 0)
            {
                Dispatcher dispatcher = dispatchable.Dispatcher;

                // Marshals only when called from another thread while the dispatcher is still
                // running. During shutdown the list is disposed on the calling thread instead of
                // being sent to a dispatcher that may no longer process work.
                if (dispatcher.Thread != Thread.CurrentThread
                    && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                {
                    // The cast selects the Dispose(IList<IDisposable>) overload among the methods
                    // of that name. Invoke blocks until the owner thread finishes, so exceptions
                    // come back to the caller.
                    dispatchable.Dispatcher.Invoke((Action<IList<IDisposable>>)Dispose, disposables);
                }
                else
                {
                    Dispose(disposables);
                }
            }
        }

        /// <summary>
        /// Disposes a disposable object attached to a DispatcherObject if the current thread
        /// is the same as the one of the DispatcherObject, otherwise it dispatches to Dispose
        /// method on the DispatcherObject.
        /// </summary>
        /// <param name="dispatchable">The dispatchable object.</param>
        /// <param name="disposables">The disposables.</param>
        /// <param name="errorHandler">The error handler.</param>
        public static void DisposeAsync(this DispatcherObject dispatchable, IList<IDisposable> disposables, Action<Exception> errorHandler)
        {
            if (dispatchable == null)
                throw new ArgumentNullException("dispatchable");

            if (disposables == null)
                throw new ArgumentNullException("disposables");

            if (errorHandler == null)
                throw new ArgumentNullException("errorHandler");

            if (disposables.Count > 0)
            {
                Action<IList<IDisposable>, Action<Exception>> del = new Action<IList<IDisposable>, Action<Exception>>(
                    HandleDispose);

                Dispatcher dispatcher = dispatchable.Dispatcher;

                if (dispatcher.Thread != Thread.CurrentThread
                    && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                {
                    dispatchable.Dispatcher.BeginInvoke(del, disposables, errorHandler);
                }
                else
                {
                    // Without a thread switch the work still runs asynchronously, on a thread-pool
                    // thread through the delegate's BeginInvoke, so DisposeAsync never disposes
                    // inline.
                    del.BeginInvoke(disposables, errorHandler, null, null);
                }
            }
        }

        public static void Dispose(this ISynchronizeInvoke syncInvokable, IList<IDisposable> disposables)
        {
            if (syncInvokable == null)
                throw new ArgumentNullException("syncInvokable");

            if (disposables == null)
                throw new ArgumentNullException("disposables");

            if (disposables.Count > 0)
            {
                if (syncInvokable.InvokeRequired)
                {
                    // ISynchronizeInvoke.Invoke takes the arguments as an object array and waits
                    // for the owner thread to finish.
                    syncInvokable.Invoke((Action<IList<IDisposable>>)Dispose, new object[] { disposables });
                }
                else
                {
                    Dispose(disposables);
                }
            }
        }

        public static void DisposeAsync(this ISynchronizeInvoke syncInvokable, IList<IDisposable> disposables, Action<Exception> errorHandler)
        {
            if (syncInvokable == null)
                throw new ArgumentNullException("syncInvokable");

            if (disposables == null)
                throw new ArgumentNullException("disposables");

            if (errorHandler == null)
                throw new ArgumentNullException("errorHandler");

            if (disposables.Count > 0)
            {
                Action<IList<IDisposable>, Action<Exception>> del = new Action<IList<IDisposable>, Action<Exception>>(
                    HandleDispose);

                if (syncInvokable.InvokeRequired)
                {
                    // Queues HandleDispose on the owner thread without waiting, so errors reach
                    // errorHandler rather than the caller.
                    syncInvokable.BeginInvoke(del, new object[] { disposables, errorHandler });
                }
                else
                {
                    del.BeginInvoke(disposables, errorHandler, null, null);
                }
            }
        }

        /// <summary>
        /// Runs on whichever thread the async path chose. An exception thrown by the error handler
        /// itself is ignored, so it cannot escape on that thread.
        /// </summary>
        private static void HandleDispose(IList<IDisposable> disposables, Action<Exception> errorHandler)
        {
            try
            {
                Dispose(disposables);
            }
            catch (Exception ex)
            {
                try
                {
                    errorHandler(ex);
                }
                catch { }
            }
        }

        /// <summary>
        /// Disposes a list of disposable objects and resets the list.
        /// </summary>
        /// <param name="disposables">The disposables.</param>
        public static void Dispose(IList<IDisposable> disposables)
        {
            // The list is cleared even when a Dispose call throws. In that case the items after
            // the failing one are dropped without being disposed, and the exception propagates.
            try
            {
                foreach (IDisposable disposable in disposables)
                {
                    if (disposable != null)
                        Dispose(disposable);
                }
            }
            finally
            {
                disposables.Clear();
            }
        }

        /// <summary>
        /// Tables are emptied of rows and columns before Dispose. For a DataSet, constraint
        /// enforcement is turned off first, because clearing a parent table whose rows still have
        /// related child rows would otherwise throw.
        /// </summary>
        public static void Dispose(IDisposable disposable)
        {
            DataTable table;

            if ((table = disposable as DataTable) != null)
            {
                table.Clear();
                table.Columns.Clear();
            }
            else
            {
                DataSet ds;

                if ((ds = disposable as DataSet) != null)
                {
                    ds.EnforceConstraints = false;

                    foreach (DataTable dtbl in ds.Tables)
                    {
                        dtbl.Clear();
                        dtbl.Columns.Clear();
                    }
                }
            }

            disposable.Dispose();
        }
    }
}
