/*
 * Polls a process on a timer to detect hangs. While the process responds, it checks once a minute;
 * once it stops responding, checks run every second, and ProcessWasNotRespondingTooLong is raised
 * each time a full minute of continuous unresponsiveness builds up. ProcessIsRespondingAgain is
 * raised on recovery, and ProcessExited when a check finds that the process has ended, after which
 * polling stops. Watch sets the target and starts the timer, and Dispose stops it.
 */
namespace Calmezo.Connector
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Timers;

    using Calmezo;

    public class ProcessWatcher : IDisposable
    {
        private static readonly double LongTimeInterval = 1.Minutes().TotalMilliseconds;
        private static readonly double ShortTimeInterval = 1.Seconds().TotalMilliseconds;

        private static readonly TimeSpan MaxAllowedNotRespondingTime = 1.Minutes();

        private static int instanceCounter;

        private readonly System.Timers.Timer watchTimer;
        /// <summary>
        /// Runs only while the process is unresponsive; whether it is running is the watcher's
        /// "currently hung" state.
        /// </summary>
        private readonly Stopwatch notRespondingStopwatch = new Stopwatch();
        private readonly object syncRoot = new object();

        private Process process;
        /// <summary>
        /// Guard against overlapping ticks, since the timer can raise Elapsed on another thread
        /// while an earlier handler is still running; an overlapping tick returns at once.
        /// </summary>
        private bool isRunningWatchTimerElapsedHandler;

        public ProcessWatcher()
        {
            Interlocked.Increment(ref instanceCounter);
            this.watchTimer = new System.Timers.Timer(ProcessWatcher.LongTimeInterval);
            // Keeps firing at the current interval until Disable stops it.
            this.watchTimer.AutoReset = true;
            this.watchTimer.Elapsed += this.WatchTimer_Elapsed;
        }

        ~ProcessWatcher()
        {
            Interlocked.Decrement(ref instanceCounter);
        }

        public event EventHandler ProcessExited;

        public event EventHandler ProcessWasNotRespondingTooLong;

        public event EventHandler ProcessIsRespondingAgain;

        public Process Process
        {
            get
            {
                return this.process;
            }

            set
            {
                this.process = value;
            }
        }

        public bool IsEnabled
        {
            get
            {
                return this.watchTimer.Enabled;
            }
        }

        public void Enable()
        {
            if (!this.IsEnabled)
            {
                this.watchTimer.Start();
            }
        }

        /// <summary>
        /// Resetting the stopwatch clears the hang state, so the next Enable starts as if the
        /// process were responding.
        /// </summary>
        public void Disable()
        {
            this.watchTimer.Stop();
            this.notRespondingStopwatch.Reset();
        }

        /// <summary>
        /// A null process disables polling instead of starting it.
        /// </summary>
        public void Watch(System.Diagnostics.Process proc)
        {
            this.Process = proc;
            proc.IfDefined(p => this.Enable(), () => this.Disable());
        }

        public void Dispose()
        {
            this.Disable();
            this.watchTimer.Dispose();
        }

        protected virtual void OnProcessExited(EventArgs args)
        {
            this.ProcessExited.Raise(this, args);
        }

        protected virtual void OnProcessWasNotRespondingTooLong(EventArgs args)
        {
            this.ProcessWasNotRespondingTooLong.Raise(this, args);
        }

        protected virtual void OnProcessIsRespondingAgain(EventArgs args)
        {
            this.ProcessIsRespondingAgain.Raise(this, args);
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            this.OnProcessExited(e);
        }

        /// <summary>
        /// Each tick is a step in a small state machine: exited, responding, just became
        /// unresponsive, or still unresponsive.
        /// </summary>
        private void WatchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (this.syncRoot)
            {
                if (this.isRunningWatchTimerElapsedHandler)
                {
                    return;
                }

                this.isRunningWatchTimerElapsedHandler = true;
            }

            try
            {
                Process proc = this.Process;
                if (proc == null)
                {
                    this.Disable();
                    return;
                }

                // Refresh discards cached process information so that HasExited and Responding
                // reflect the current state.
                proc.Refresh();

                if (proc.HasExited)
                {
                    this.Disable();
                    this.OnProcessExited(EventArgs.Empty);
                    return;
                }

                if (proc.Responding)
                {
                    // A running stopwatch means the previous ticks saw a hang, so recovery is
                    // reported once and polling drops back to once a minute.
                    bool wasNotResponding = this.notRespondingStopwatch.IsRunning;
                    this.notRespondingStopwatch.Reset();
                    this.watchTimer.Interval = LongTimeInterval;
                    if (wasNotResponding)
                    {
                        OnProcessIsRespondingAgain(EventArgs.Empty);
                    }

                    return;
                }

                // The first unresponsive tick starts timing and switches to one-second polling.
                if (!this.notRespondingStopwatch.IsRunning)
                {
                    this.notRespondingStopwatch.Start();
                    this.watchTimer.Interval = ShortTimeInterval;
                    return;
                }

                // With one-second ticks, the first report comes on the first tick at or after 60
                // seconds of hang.
                if (this.notRespondingStopwatch.Elapsed < MaxAllowedNotRespondingTime)
                {
                    return;
                }

                // Restarting means the next report, if the hang continues, comes another minute
                // later.
                this.notRespondingStopwatch.Restart();
                this.OnProcessWasNotRespondingTooLong(EventArgs.Empty);
            }
            finally
            {
                // Cleared in finally so an exception in the handler does not block all later
                // ticks.
                lock (this.syncRoot)
                {
                    this.isRunningWatchTimerElapsedHandler = false;
                }
            }
        }
    }
}
