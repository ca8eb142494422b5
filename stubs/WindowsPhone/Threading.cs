// Stand-in for the phone's UI thread (System.Windows.Threading): one dispatcher queue, timers ticking on it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Dispatcher UI = new Dispatcher();

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>The thread that runs the queue (set by the phone shell when it starts the app).</summary>
        internal Thread Thread { get; set; }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == Thread;
        }

        public void BeginInvoke(Action action)
        {
            queue.Add(action);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            queue.Add(() => method.DynamicInvoke(args));
        }

        /// <summary>Takes the next queued action, waiting at most the timeout; null when none came.</summary>
        internal Action Take(int millisecondsTimeout)
        {
            Action action;
            return queue.TryTake(out action, millisecondsTimeout) ? action : null;
        }
    }

    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return timer != null; } }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Timer created = null;
            created = new Timer(state => Dispatcher.UI.BeginInvoke(() =>
            {
                // A tick queued before Stop is dropped.
                if (timer == created && Tick != null)
                {
                    Tick(this, EventArgs.Empty);
                }
            }), null, Interval, Interval);
            timer = created;
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }

    /// <summary>Continuations of awaits started on the UI thread come back to it, as on the phone.</summary>
    internal class DispatcherSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            Dispatcher.UI.BeginInvoke(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            WindowsPhone.Phone.Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
