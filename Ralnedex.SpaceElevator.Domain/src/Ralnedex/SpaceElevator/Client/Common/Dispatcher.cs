/*
 * Holds a process-wide IDispatcher and wraps the WPF dispatcher behind it, so callers can queue
 * work to a dispatcher thread through an interface. Current throws ArgumentException until a value
 * is set, either directly or through UpdateDispatcher.
 */
namespace Ralnedex.SpaceElevator.Client.Common
{
    using System;
    using System.Threading;
    using System.Windows.Threading;

    public class DispatcherManager
    {
        private static IDispatcher _current;

        public static IDispatcher Current
        {
            get
            {
                if (_current == null)
                {
                    throw new ArgumentException("Current Dispatcher has not been set in DispatcherManager");
                }
                return _current;
            }
            set
            {
                _current = value;
            }
        }

        public static void UpdateDispatcher()
        {
            // Dispatcher.FromThread looks up the calling thread's dispatcher. This must therefore
            // run on the thread whose dispatcher later work should be queued to.
            Current = new Dispatcher(System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread));
        }
    }

    public class Dispatcher : IDispatcher
    {
        private readonly System.Windows.Threading.Dispatcher _systemDispatcher;

        public Dispatcher(System.Windows.Threading.Dispatcher systemDispatcher)
        {
            _systemDispatcher = systemDispatcher;
        }

        public bool CheckAccess()
        {
            return _systemDispatcher.CheckAccess();
        }

        /// <summary>
        /// BeginInvoke queues the delegate on the dispatcher thread and returns without waiting for
        /// it to run.
        /// </summary>
        public void BeginInvoke(Delegate del, params object[] arguments)
        {
            _systemDispatcher.BeginInvoke(del, arguments);
        }

        public void BeginInvoke(Action action)
        {
            _systemDispatcher.BeginInvoke(action);
        }
    }
}
