using System;
using System.Collections.Generic;
using System.Threading;

namespace Base
{
    public static class ThreadUtil
    {
        public static void QueueUserWorkItem(WaitCallback cb)
        {
            ThreadPool.QueueUserWorkItem(cb);
        }
    }

    // The thread (synchronization context) a call came from, so that results can be handed back to it.
    // Without a context (a plain thread) the posts run on the thread pool.
    public class CallingThread
    {
        private readonly SynchronizationContext _cx;

        private CallingThread(SynchronizationContext cx)
        {
            _cx = cx;
        }

        public static CallingThread Current
        {
            get { return new CallingThread(SynchronizationContext.Current); }
        }

        public void Post(Action a)
        {
            if (_cx != null)
                _cx.Post(_ => a(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => a());
        }
    }

    // An event kept in a struct field with no initialiser; each handler is invoked on the thread
    // (synchronization context) that added it.
    public struct CallingThreadEvent<T> where T : class
    {
        private List<Tuple<T, CallingThread>> _handlers;

        public void Add(T handler)
        {
            if (_handlers == null)
                _handlers = new List<Tuple<T, CallingThread>>();
            lock (_handlers)
                _handlers.Add(Tuple.Create(handler, CallingThread.Current));
        }

        public void Remove(T handler)
        {
            if (_handlers == null)
                return;
            lock (_handlers)
                _handlers.RemoveAll(h => object.Equals(h.Item1, handler));
        }

        public void Invoke(Action<T> call)
        {
            if (_handlers == null)
                return;
            Tuple<T, CallingThread>[] hs;
            lock (_handlers)
                hs = _handlers.ToArray();
            foreach (var h in hs)
            {
                var handler = h.Item1;
                h.Item2.Post(() => call(handler));
            }
        }
    }
}
