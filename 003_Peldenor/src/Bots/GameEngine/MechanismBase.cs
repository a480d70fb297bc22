/*
 * Base for an object's mechanisms, which run timed actions on an AI thread and mirror them in the
 * owning bot's state. A caller brackets each action with DoBeforeMechanicalAction and
 * DoAfterMechanicalAction, which take and release one monitor, and calls Wait in between to let
 * game time pass; the monitor is reentrant, so Wait on that same thread does not block. The
 * bracketing calls push and pop task flags through AddTask and RemoveTask, and Wait measures from
 * the start time set before the action.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    public abstract class MechanismBase : GameMarshalByRefObject
    {
        #region Private Fields

        private readonly ObjectBase _obj;
        private DateTime _waitStartTime;
        private readonly Object _lockSync = new Object();
        /// <summary>
        /// AddTask pushes each task here and RemoveTask pops the most recent one, so nested actions
        /// clear their flags in reverse order.
        /// </summary>
        private Stack<BotTask> _taskStack = new Stack<BotTask>(2);
        private readonly BotBase _bot;

        #endregion

        #region Public Properties

        public abstract byte DamageLevel { get; }

        public abstract bool IsFunctional { get; }

        #endregion

        #region Internal Properties

        internal Game Game
        {
            get { return Obj.Game; }
        }

        internal World World
        {
            get { return Game.World; }
        }

        internal ObjectBase Obj
        {
            get { return _obj; }
        }

        internal bool Paused
        {
            get { return _obj.MechanicalState == ObjectMechanicalState.Paused || Game.GameStatus == GameStatus.Paused; }
        }

        internal DateTime WaitStartTime
        {
            get { return _waitStartTime; }
            set { _waitStartTime = value; }
        }

        internal BotBase Bot
        {
            get { return _bot; }
        }

        /// <summary>
        /// A mechanism counts as working only while body damage is not 100, the bot is not extinct
        /// and the subclass reports it functional.
        /// </summary>
        internal bool IsFunctionalInternal
        {
            get
            {
                BotState state = (BotState)Bot.State;
                return (state.BodyDamage != 100 && !state.Extinct && IsFunctional);
            }
        }

        #endregion

        internal MechanismBase(ObjectBase obj)
        {
            _obj = obj;
            _bot = _obj as BotBase;
        }

        internal void Wait(float duration)
        {
            Monitor.Enter(_lockSync);
            try
            {
                // An exception stored in the bot state is raised here: the state is reset to
                // inactive with no task, the object is stopped and the exception is rethrown on
                // this thread, while the finally block still unlocks the state.
                if (Obj.State is BotState)
                {
                    BotState state = (BotState)Obj.LockState(true, true);
                    Exception ex = state.Exception;
                    try
                    {
                        if (ex != null)
                        {
                            state.Exception = null;
                            state.BotStatus = BotStatus.Inactive;
                            state.Task = BotTask.Nothing;
                            Obj.SetStateFinal();
                            Obj.MechanicalState = ObjectMechanicalState.Stopped;
                            throw ex;
                        }
                    }
                    finally
                    {
                        Obj.UnlockState(ex != null);
                    }
                }

                if (Obj.CheckNeedToAbort())
                    Game.GameConn.AbortAIThread(true);
                else
                {
                    Thread.Sleep(10);
                    // The end time counts from the last recorded start, and the loop keeps moving
                    // that start to now, so the next Wait continues from where this one ended.
                    // Example: a start at t with duration 500 ends at t+500 ms.
                    DateTime endTime = _waitStartTime.AddMilliseconds(duration);
                    while ((_waitStartTime = DateTime.Now).CompareTo(endTime) < 0)
                    {
                        if (Obj.CheckNeedToAbort())
                            Game.GameConn.AbortAIThread(true);
                        Thread.Sleep(10);

                        // Handle when game is paused
                        if (Paused)
                        {
                            // The paused span is added to the end time. Example: a 500 ms wait
                            // with a 200 ms pause inside it ends 700 ms after it began.
                            DateTime waitPauseStartTime = DateTime.Now;
                            while (Paused)
                                Thread.Sleep(10);
                            DateTime waitPauseTime = DateTime.Now;

                            // Make it as if the Wait never happened when the game was paused...
                            endTime = endTime.Add(waitPauseTime.Subtract(waitPauseStartTime));
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_lockSync);
            }
        }

        /// <summary>
        /// Enters the monitor without leaving it; DoAfterMechanicalAction must follow on the same
        /// thread to exit it.
        /// </summary>
        internal virtual void DoBeforeMechanicalAction(BotTask task)
        {
            Monitor.Enter(_lockSync);
            WaitStartTime = DateTime.Now;
            if (_bot != null)
                AddTask(task);
        }

        internal virtual void DoAfterMechanicalAction()
        {
            // A lost host connection while removing the task is ignored, so the state lock and the
            // monitor are still released below.
            try
            {
                if (_bot != null)
                {
                    RemoveTask();
                }
            }
            catch (HostConnectionException)
            {
            }
            finally
            {
                Obj.ReleaseStateLock();
                Monitor.Exit(_lockSync);
            }
        }

        internal void AddTask(BotTask task)
        {
            BotState state = (BotState)_bot.LockState(true /*doLock*/, true /*doCopy*/);
            // Inactive bots get no task and no sound; the lock is released without handing back
            // the copied state.
            if (state.BotStatus != BotStatus.Inactive)
            {
                _taskStack.Push(task);
                state.Task |= task;

                switch (task)
                {
                    case BotTask.Turning:
                        Game.AddBroadcastItem(new BotTurningSoundEffect(Bot, state.Position));
                        break;
                    case BotTask.Moving:
                        Game.AddBroadcastItem(new BotMovingSoundEffect(Bot, state.Position));
                        break;
                }

                _bot.UnlockState(state);
            }
            else
                _bot.UnlockState(false);
        }

        internal void RemoveTask()
        {
            BotState state = (BotState)_bot.LockState(true /*doLock*/, true /*doCopy*/);
            if (_taskStack.Count != 0)
            {
                BotTask task = _taskStack.Pop();
                // Clears only the bits of the popped task: with Moving and Turning set, popping
                // Moving leaves Turning. When no bit remains, an active bot falls back to
                // Thinking.
                state.Task = (BotTask)(state.Task - (state.Task & task));
                if (state.Task == BotTask.Nothing && state.BotStatus != BotStatus.Inactive)
                    state.Task = BotTask.Thinking;

                _bot.UnlockState(state);
            }
            else
                _bot.UnlockState(false);
        }
    }
}
