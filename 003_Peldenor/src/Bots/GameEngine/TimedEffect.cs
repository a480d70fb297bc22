using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Effect that stops itself Duration milliseconds after starting; time spent paused is added
    /// back on resume.
    /// </summary>
    [Serializable]
    internal abstract class TimedEffect : WorldEffectBase
    {
        [NonSerialized]
        private System.Threading.Timer _stopTimer;
        private DateTime _startTime;
        /// <summary>
        /// MaxValue means no pause has been recorded yet.
        /// </summary>
        private DateTime _pauseStartTime = DateTime.MaxValue;

        internal virtual int Duration
        {
            get { return 1000; }
        }

        internal TimedEffect(ObjectBase obj, Vector position)
            : base(obj, position)
        {
        }

        protected override void Start()
        {
            base.Start();

            _startTime = DateTime.Now;
            _stopTimer = new System.Threading.Timer(HandleTimerCallback, null, Duration, System.Threading.Timeout.Infinite);
        }

        protected internal override void Pause()
        {
            base.Pause();

            if (_stopTimer != null)
            {
                _pauseStartTime = DateTime.Now;
                _stopTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        protected internal override void Resume()
        {
            base.Resume();

            if (_stopTimer != null)
            {
                // Resume without an earlier Pause: treat the pause as starting at the start time,
                // so the full Duration is rescheduled.
                if (_pauseStartTime == DateTime.MaxValue)
                    _pauseStartTime = _startTime;

                // The remaining time is Duration minus the time run before the pause. Example:
                // 1000 ms duration, paused at 400 ms, gives 600 ms left. The start time is moved
                // forward by each pause, so all pauses are excluded.
                DateTime now = DateTime.Now;
                _startTime += now - _pauseStartTime;
                _pauseStartTime = DateTime.MaxValue;
                _stopTimer.Change(Math.Max(0L, Duration - (long)(now - _startTime).TotalMilliseconds), System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// If the timer fires while the game is paused, the effect is not stopped.
        /// </summary>
        private void HandleTimerCallback(object state)
        {
            // Only stop if the game is not paused
            if (!GamePaused)
                Stop();
        }

        /// <summary>
        /// Disposes the one-shot timer so it cannot fire after stopping.
        /// </summary>
        protected internal override void Stop()
        {
            base.Stop();

            if (_stopTimer != null)
            {
                _stopTimer.Dispose();
                _stopTimer = null;
            }
        }
    }
}
