/*
 * Watches the current process from inside it. A one-shot System.Threading.Timer fires
 * MonitorFrequency milliseconds after Start, and each tick refreshes the Process snapshot, samples
 * a "% User Time" performance counter and checks the working set. Each CPU sample is compared with
 * the previous one, so MinCpuUsageExceeded and MaxCpuUsageExceeded fire once when usage crosses a
 * threshold, not on every tick spent beyond it. When the working set goes above MaxMemoryUsage,
 * the monitor lowers the process's maximum working set. Each tick re-arms the timer only while the
 * monitor is active, and Stop or Dispose disarms it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;

namespace Peldenor.Core.Diagnostics
{
    internal class ProcessMonitor : Component
    {
        private IContainer components;

        /// <summary>
        /// Last sampled CPU percentage, starting at 0. CheckCpuUsage compares each new sample with
        /// it, so the threshold events fire only on the tick where a threshold is crossed.
        /// </summary>
        private int _cpuUsage;

        private int _maxCpuUsage = 100;

        private long _maxMemoryUsage = long.MaxValue;

        /// <summary>
        /// Fraction of MaxMemoryUsage that becomes the new maximum working set once the limit is
        /// exceeded; the default 0.8 trims to 80% of the limit.
        /// </summary>
        private float _memoryUsageAdjustmentFactor = 0.8f;

        private int _minCpuUsage;

        /// <summary>
        /// Delay in milliseconds before each tick. The timer is re-armed at the end of a tick, so
        /// the delay counts from when the previous check finished.
        /// </summary>
        private int _monitorFrequency = 1000;

        private IntPtr _maxMemoryUsageIntPtr;

        private bool _active;

        private Timer _monitorTimer;

        private PerformanceCounter _performanceCounter;

        private Process process;

        private EventHandler<ProcessMonitorEventArgs> _minCpuUsageExceededHandler;

        private EventHandler<ProcessMonitorEventArgs> _maxCpuUsageExceededHandler;

        public ProcessMonitor()
        {
            InitializeComponent();
            process = Process.GetCurrentProcess();
        }

        public ProcessMonitor(IContainer container) : this()
        {
            container.Add(this);
        }

        protected Timer MonitorTimer
        {
            get
            {
                if (_monitorTimer == null)
                {
                    // The timer is created with infinite due time and period, so it never fires
                    // until Start or a finished tick schedules one run with Change.
                    _monitorTimer = new Timer(HandleMonitorTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                }
                return _monitorTimer;
            }
        }

        [Browsable(false)]
        public Process Process
        {
            get
            {
                return process;
            }
        }

        public PerformanceCounter PerformanceCounter
        {
            get
            {
                if (_performanceCounter == null)
                {
                    // Finds the "Process" category instance that belongs to this process, then
                    // caches a "% User Time" counter on it; later calls return the cached counter.
                    PerformanceCounterCategory performanceCounterCategory = new PerformanceCounterCategory("Process");
                    string[] instanceNames = performanceCounterCategory.GetInstanceNames();
                    string instanceName = null;
                    string[] array = instanceNames;
                    for (int i = 0; i < array.Length; i++)
                    {
                        string text = array[i];
                        // Mono names the instances "<process ID>/<name>", which identifies this
                        // process by itself (its "ID Process" counter reads 0).
                        if (text.StartsWith(process.Id + "/"))
                        {
                            instanceName = text;
                            break;
                        }
                        // Windows instance names begin with the process name, with suffixes such
                        // as "#1" when several processes share it, and other programs whose names
                        // start the same way also match. Comparing each candidate's "ID Process"
                        // counter with this process's Id picks the right instance.
                        if (text.StartsWith(process.ProcessName))
                        {
                            PerformanceCounter performanceCounter = new PerformanceCounter("Process", "ID Process", text);
                            try
                            {
                                if (performanceCounter.RawValue == process.Id)
                                {
                                    instanceName = text;
                                    break;
                                }
                            }
                            finally
                            {
                                performanceCounter.Dispose();
                            }
                        }
                    }
                    if (instanceName == null)
                    {
                        // This is thrown from the getter, and so out of the first CheckCpuUsage,
                        // when no instance matched.
                        throw new ApplicationException("Process mapping failed.");
                    }
                    _performanceCounter = new PerformanceCounter("Process", "% User Time", instanceName);
                }
                return _performanceCounter;
            }
        }

        public int MinCpuUsage
        {
            get
            {
                return _minCpuUsage;
            }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new ArgumentOutOfRangeException("value", "Range is 0 to 100.");
                }
                _minCpuUsage = value;
            }
        }

        public int MaxCpuUsage
        {
            get
            {
                return _maxCpuUsage;
            }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new ArgumentOutOfRangeException("value", "Range is 0 to 100.");
                }
                _maxCpuUsage = value;
            }
        }

        public long MaxMemoryUsage
        {
            get
            {
                return _maxMemoryUsage;
            }
            set
            {
                // Zero is accepted. The default long.MaxValue means the working-set check in
                // CheckMemoryUsage never triggers.
                if (value < 0L)
                {
                    throw new ArgumentOutOfRangeException("value", "Value cannot be negative.");
                }
                _maxMemoryUsage = value;
                _maxMemoryUsageIntPtr = new IntPtr(value);
            }
        }

        public float MemoryUsageAdjustmentFactor
        {
            get
            {
                return _memoryUsageAdjustmentFactor;
            }
            set
            {
                if (value < 0f || value > 1.0)
                {
                    throw new ArgumentOutOfRangeException("value", "Range is 0 to 1.0.");
                }
                _memoryUsageAdjustmentFactor = value;
            }
        }

        [DefaultValue(1000)]
        public int MonitorFrequency
        {
            get
            {
                return _monitorFrequency;
            }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "Range is 1 to Int32.MaxValue.");
                }
                // A new value is used the next time the timer is armed; it does not change a tick
                // that is already scheduled.
                _monitorFrequency = value;
            }
        }

        public bool Active
        {
            get
            {
                return _active;
            }
        }

        private event EventHandler<ProcessMonitorEventArgs> _minCpuUsageExceeded
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _minCpuUsageExceededHandler = (EventHandler<ProcessMonitorEventArgs>)Delegate.Combine(_minCpuUsageExceededHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _minCpuUsageExceededHandler = (EventHandler<ProcessMonitorEventArgs>)Delegate.Remove(_minCpuUsageExceededHandler, value);
            }
        }

        public event EventHandler<ProcessMonitorEventArgs> MinCpuUsageExceeded
        {
            // Handlers go into the delegate field that CheckCpuUsage tests and invokes, so they
            // run on the timer's thread-pool thread.
            add => _minCpuUsageExceededHandler += value;
            remove => _minCpuUsageExceededHandler -= value;
        }

        private event EventHandler<ProcessMonitorEventArgs> _maxCpuUsageExceeded
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _maxCpuUsageExceededHandler = (EventHandler<ProcessMonitorEventArgs>)Delegate.Combine(_maxCpuUsageExceededHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _maxCpuUsageExceededHandler = (EventHandler<ProcessMonitorEventArgs>)Delegate.Remove(_maxCpuUsageExceededHandler, value);
            }
        }

        public event EventHandler<ProcessMonitorEventArgs> MaxCpuUsageExceeded
        {
            add => _maxCpuUsageExceededHandler += value;
            remove => _maxCpuUsageExceededHandler -= value;
        }

        public void Start()
        {
            if (!_active)
            {
                // The flag is set before arming so the first callback sees the monitor as active.
                // Calling Start while already active does nothing.
                _active = true;
                MonitorTimer.Change(_monitorFrequency, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            if (_active)
            {
                // A callback already running may still re-arm the timer once after this. That next
                // tick finds _active false and exits without checking or re-arming.
                MonitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _active = false;
            }
        }

        private void HandleMonitorTimerCallback(object state)
        {
            if (_active)
            {
                // Refresh discards the Process object's cached values, so WorkingSet64 in
                // CheckMemoryUsage reflects this tick.
                process.Refresh();
                CheckCpuUsage();
                CheckMemoryUsage();
                // Re-arming only after both checks finish keeps ticks from overlapping, even when
                // event handlers are slow.
                MonitorTimer.Change(_monitorFrequency, Timeout.Infinite);
            }
        }

        private void CheckCpuUsage()
        {
            // The counter's percentage is truncated to an int. The first NextValue on a new
            // counter has no earlier sample to compare with and reads 0.
            int cpuUsage = (int)PerformanceCounter.NextValue();
            // This fires only on a downward crossing and only when a handler is attached. With
            // MinCpuUsage 10, a previous sample of 15 and a new one of 5 raise the event with 5. A
            // following sample of 3 does not, because the previous 5 is already below 10.
            if (_minCpuUsageExceededHandler != null && cpuUsage < _minCpuUsage && _cpuUsage >= _minCpuUsage)
            {
                _cpuUsage = cpuUsage;
                _minCpuUsageExceededHandler(this, new ProcessMonitorEventArgs(ProcessMonitorEventType.MinCpuUsageExceeded, _cpuUsage));
            }
            // The upper bound works the same way: with MaxCpuUsage 80, going from 70 to 90 raises
            // the event. It cannot fire again until a sample of 80 or less has been stored.
            if (_maxCpuUsageExceededHandler != null && cpuUsage > _maxCpuUsage && _cpuUsage <= _maxCpuUsage)
            {
                _cpuUsage = cpuUsage;
                _maxCpuUsageExceededHandler(this, new ProcessMonitorEventArgs(ProcessMonitorEventType.MaxCpuUsageExceeded, _cpuUsage));
            }
            // The sample is stored on every tick, even when no event fired or no handler is
            // attached, so the next comparison starts from it.
            _cpuUsage = cpuUsage;
        }

        private void CheckMemoryUsage()
        {
            if (process.WorkingSet64 > _maxMemoryUsage)
            {
                try
                {
                    // The new maximum is the limit times the factor, computed as a float. A
                    // 100,000,000-byte limit with factor 0.8 sets MaxWorkingSet to 80,000,000
                    // bytes.
                    process.MaxWorkingSet = (IntPtr)(long)(_maxMemoryUsage * _memoryUsageAdjustmentFactor);
                }
                catch (Win32Exception)
                {
                    // Mono can't set it on Linux.
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // Stop clears the active flag before the timer is disposed, so any callback that
                // still runs exits at once.
                Stop();
                if (_monitorTimer != null)
                {
                    _monitorTimer.Dispose();
                    _monitorTimer = null;
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            process = new Process();
            process.StartInfo.Domain = "";
            process.StartInfo.LoadUserProfile = false;
            process.StartInfo.Password = null;
            process.StartInfo.StandardErrorEncoding = null;
            process.StartInfo.StandardOutputEncoding = null;
            process.StartInfo.UserName = "";
        }
    }
}
