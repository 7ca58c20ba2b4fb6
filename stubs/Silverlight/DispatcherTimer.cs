// Stand-in for the Silverlight plug-in's System.Windows.Threading.DispatcherTimer, which .NET lacks.
// Tick is raised on the dispatcher's thread every Interval while the timer is enabled.
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        private readonly object syncRoot = new object();
        private Timer timer;
        private int started;

        public event EventHandler Tick;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { lock (syncRoot) { return timer != null; } }
        }

        public void Start()
        {
            lock (syncRoot)
            {
                StopTimer();
                int run = ++started;
                timer = new Timer(o => Deployment.Current.Dispatcher.BeginInvoke(() => RaiseTick(run)), null, Interval, Interval);
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                StopTimer();
            }
        }

        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void RaiseTick(int run)
        {
            lock (syncRoot)
            {
                // a tick queued before Stop, or before a later Start, is not raised
                if (timer == null || run != started)
                {
                    return;
                }
            }

            EventHandler tick = Tick;
            if (tick != null)
            {
                tick(this, EventArgs.Empty);
            }
        }
    }
}
