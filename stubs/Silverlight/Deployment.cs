// Stand-in for the Silverlight plug-in's System.Windows.Deployment, which .NET lacks.
// Built only into the library here; in the Silverlight app the plug-in supplies it.
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        private static readonly Deployment current = new Deployment();
        private readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }
}
