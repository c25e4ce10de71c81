using System;
using System.Collections.Concurrent;
using System.Threading;
using Base;

namespace QuameRio
{
    /// <summary>
    /// Runs queued work on at most a fixed number of thread pool threads at once (no thread of its own stays waiting).
    /// </summary>
    public class ParallelWorkScheduler
    {
        private readonly ConcurrentQueue<Action> _work = new ConcurrentQueue<Action>();
        private readonly int _jobs;
        private int _running;

        public ParallelWorkScheduler(int jobs)
        {
            _jobs = jobs;
        }

        public void Enqueue(Action work)
        {
            _work.Enqueue(work);
            _StartRunner();
        }

        private void _StartRunner()
        {
            // Reserve a runner slot. If all _jobs slots are taken, give it back: the busy runners
            // drain the queue. With jobs of zero or less, no runner ever starts.
            if (Interlocked.Increment(ref _running) <= _jobs)
                ThreadPool.QueueUserWorkItem(_ => _Run());
            else
                Interlocked.Decrement(ref _running);
        }

        private void _Run()
        {
            Action work;
            while (_work.TryDequeue(out work)) {
                try {
                    // Exceptions are logged and swallowed so one failing item neither stops this
                    // runner nor leaks its _running slot.
                    work();
                } catch (Exception ex) {
                    Log.WriteError($"ParallelWorkScheduler: {ex}");
                }
            }
            Interlocked.Decrement(ref _running);
            // work queued while this runner was finishing, when all were busy, has no runner yet
            if (!_work.IsEmpty)
                _StartRunner();
        }
    }
}
