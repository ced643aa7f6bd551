// Stands in for Mono.Android's Android.OS.Looper: the main thread's message queue. Android posts callbacks
// (such as a bound service's connection) there, to run after the current lifecycle call returns.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public static class Looper
    {
        static readonly Queue<Action> _pending = new Queue<Action>();

        /// <summary>
        /// Queues the callback for the main loop: to the caller's SynchronizationContext when it has
        /// one (the host's loop), else until RunPending.
        /// </summary>
        public static void Post(Action action)
        {
            var context = SynchronizationContext.Current;
            if (context != null)
            {
                context.Post(_ => action(), null);
                return;
            }
            lock (_pending)
                _pending.Enqueue(action);
        }

        /// <summary>Runs the queued callbacks, as Android's main loop does between steps.</summary>
        public static void RunPending()
        {
            while (true)
            {
                Action action;
                lock (_pending)
                {
                    if (_pending.Count == 0)
                        return;
                    action = _pending.Dequeue();
                }
                action();
            }
        }
    }
}
