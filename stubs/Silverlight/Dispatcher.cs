// Stand-in for the Silverlight plug-in's System.Windows.Threading.Dispatcher, which .NET lacks.
// Like the plug-in's UI thread, one thread runs the queued actions, one at a time, in order.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            Thread thread = new Thread(Run) { IsBackground = true, Name = "Dispatcher" };
            thread.Start();
        }

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        private void Run()
        {
            foreach (Action a in queue.GetConsumingEnumerable())
            {
                a();
            }
        }
    }
}
