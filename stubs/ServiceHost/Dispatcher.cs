// Stand-in for WPF's System.Windows.Threading.Dispatcher (WindowsBase) as TalroTec uses it:
// Mono's Dispatcher.BeginInvoke(Delegate, object[]) throws NotImplementedException, and its other
// overload queues work that the WinForms message loop never runs. Posts to the WinForms
// synchronization context of the thread that first asked for CurrentDispatcher.
using System.Threading;
using System.Windows.Forms;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic] private static Dispatcher current;
        private readonly SynchronizationContext context;

        private Dispatcher()
        {
            context = SynchronizationContext.Current as WindowsFormsSynchronizationContext
                      ?? new WindowsFormsSynchronizationContext();
        }

        public static Dispatcher CurrentDispatcher => current ?? (current = new Dispatcher());

        public void BeginInvoke(Delegate method, params object[] args)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            context.Post(_ => method.DynamicInvoke(args), null);
        }
    }
}
