// Stand-in for Silverlight's System.Windows.Threading.Dispatcher: runs queued delegates in order on
// one thread of its own.
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// Queued delegates run in order on a background thread of the stub's own, and their exceptions
    /// go to a callback; unlike Silverlight, BeginInvoke returns nothing rather than a
    /// DispatcherOperation.
    /// </summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private readonly Action<Exception> _onException;

        internal Dispatcher(Action<Exception> onException)
        {
            _onException = onException;
            _thread = new Thread(Run) { IsBackground = true, Name = "Dispatcher" };
            _thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public void BeginInvoke(Action action)
        {
            _queue.Add(action);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            _queue.Add(() => method.DynamicInvoke(args));
        }

        private void Run()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _onException(ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                }
            }
        }
    }
}
