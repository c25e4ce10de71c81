using System;
using System.Collections.Concurrent;
using System.Threading;
using Base;

namespace QuameRio
{
    /// <summary>
    /// Runs queued work on a fixed number of background threads.
    /// </summary>
    public class ParallelWorkScheduler
    {
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        public ParallelWorkScheduler(int jobs)
        {
            for (var i = 0; i < jobs; i++)
                new Thread(_Run) { IsBackground = true, Name = "ParallelWorkScheduler " + i }.Start();
        }

        public void Enqueue(Action work)
        {
            _work.Add(work);
        }

        private void _Run()
        {
            foreach (var work in _work.GetConsumingEnumerable()) {
                try {
                    work();
                } catch (Exception ex) {
                    Log.WriteError($"ParallelWorkScheduler: {ex}");
                }
            }
        }
    }
}
