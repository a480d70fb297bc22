/*
 * Raises events and refreshes views so that each subscriber is reached on the thread that owns it.
 * Both methods walk a delegate's invocation list one handler at a time and skip handlers whose
 * target reports IsDisposed as true. Windows Forms targets are reached through ISynchronizeInvoke
 * or Control.Invoke, and WPF targets through their Dispatcher when a WPF Application exists. Any
 * other handler is called directly on the current thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;

namespace Peldenor.Core
{
    public static class EventManager
    {
        /// <summary>
        /// Checked by reflection. Only an IDisposable with a public bool IsDisposed property, such
        /// as ModelGroup, can report true; static handlers have a null target and count as alive.
        /// </summary>
        private static bool IsDisposed(object obj)
        {
            IDisposable disposable;

            if ((disposable = obj as IDisposable) != null)
            {
                PropertyInfo isDisposedProp = disposable.GetType().GetProperty("IsDisposed", typeof(bool));

                if (isDisposedProp != null)
                    return (bool)isDisposedProp.GetValue(disposable, null);
            }

            return false;
        }

        public static void RaiseEvent(object source, Delegate del, EventArgs e)
        {
            // del must not be null, since GetInvocationList is called on it directly.
            foreach (Delegate invocation in del.GetInvocationList())
            {
                MulticastDelegate multicastDel = (MulticastDelegate)invocation;

                if (!IsDisposed(multicastDel.Target))
                {
                    ISynchronizeInvoke syncInvokable;
                    DispatcherObject dispatchable;

                    // Tested before DispatcherObject, so a target that is both is handled the
                    // Windows Forms way.
                    if ((syncInvokable = multicastDel.Target as ISynchronizeInvoke) != null)
                    {
                        // Windows Forms target.
                        if (syncInvokable.InvokeRequired)
                            syncInvokable.Invoke(multicastDel, new object[] { source, e });
                        else
                            multicastDel.DynamicInvoke(new object[] { source, e });
                    }
                    else if (System.Windows.Application.Current != null
                        && (dispatchable = multicastDel.Target as DispatcherObject) != null)
                    {
                        // WPF target.
                        Dispatcher dispatcher = dispatchable.Dispatcher;

                        if (dispatcher.Thread != Thread.CurrentThread
                            && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                        {
                            // Invoke blocks until the handler has run on the UI thread, so
                            // handlers still run one after another in subscription order.
                            dispatcher.Invoke(multicastDel, new object[] { source, e });
                        }
                        else
                        {
                            multicastDel.DynamicInvoke(new object[] { source, e });
                        }
                    }
                    else
                    {
                        // DynamicInvoke wraps any exception thrown by the handler in a
                        // TargetInvocationException.
                        multicastDel.DynamicInvoke(new object[] { source, e });
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes each Windows Forms control once, even when it has several handlers in the
        /// list. For WPF targets it requests a single command requery for the whole list.
        /// </summary>
        public static void RefreshTargetViews(Delegate del)
        {
            HashSet<System.Windows.Forms.Control> refreshedControls = null;
            bool commandRequeryRequested = false;

            foreach (Delegate invocation in del.GetInvocationList())
            {
                MulticastDelegate multicastDel = (MulticastDelegate)invocation;

                if (!IsDisposed(multicastDel.Target))
                {
                    System.Windows.Forms.Control target;

                    if ((target = multicastDel.Target as System.Windows.Forms.Control) != null)
                    {
                        if (refreshedControls == null)
                            refreshedControls = new HashSet<System.Windows.Forms.Control>();

                        if (!refreshedControls.Contains(target))
                        {
                            if (target.InvokeRequired)
                                target.Invoke(new Action(target.Refresh), null);
                            else
                                target.Refresh();

                            refreshedControls.Add(target);
                        }
                    }
                    else if (!commandRequeryRequested
                        && System.Windows.Application.Current != null
                        && multicastDel.Target is DispatcherObject)
                    {
                        // InvalidateRequerySuggested makes WPF re-evaluate CanExecute for all
                        // commands, so one request covers every WPF target; the flag stops
                        // repeated requests.
                        CommandManager.InvalidateRequerySuggested();
                        commandRequeryRequested = true;
                    }
                }
            }
        }
    }
}
