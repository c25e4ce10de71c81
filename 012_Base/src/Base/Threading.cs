using System;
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
}
