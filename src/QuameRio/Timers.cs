/*
 * Keeps a list of one-shot and repeating callbacks, each due at a Stopwatch timestamp and known by
 * an id from AddOnce or AddRepeating. Remove drops a timer by id. Process, called with the current
 * timestamp, fires the due ones. A callback may add or remove timers while Process runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuameRio
{
    // Engine timers, run on the GUI thread by DeviceTarget's loop (Process). Times are Stopwatch ticks, as DeviceTarget.Ticks.
    public class Timers
    {
        class Timer
        {
            public int Id;
            public long Due;
            /// <summary>
            /// A repeating timer is never given 0 here, because AddRepeating clamps its interval to
            /// at least one tick.
            /// </summary>
            public long Interval;   // 0 for a one-shot timer
            public Action<int> Once;
            public Action<long> Repeating;
        }

        readonly List<Timer> _timers = new List<Timer>();
        int _nextid;

        public static long Now
        {
            get { return Stopwatch.GetTimestamp(); }
        }

        static long FromMilliseconds(int ms)
        {
            // Converts milliseconds to Stopwatch ticks using a long product. With a frequency of
            // 10,000,000 per second, 250 ms becomes 2,500,000 ticks.
            return ms * Stopwatch.Frequency / 1000;
        }

        public double GetDiffTimeFromTicks(long now, long then)
        {
            return (now - then) * 1000.0 / Stopwatch.Frequency;
        }

        public int AddOnce(int ms, Action<int> cb)
        {
            var t = new Timer { Id = ++_nextid, Due = Now + FromMilliseconds(ms), Once = cb };
            _timers.Add(t);
            return t.Id;
        }

        public int AddRepeating(int ms, Action<long> cb)
        {
            // The clamp to one tick keeps a 0 ms repeating timer distinct from a one-shot timer,
            // whose Interval of 0 Process reads as "run once".
            var interval = Math.Max(1, FromMilliseconds(ms));
            var t = new Timer { Id = ++_nextid, Due = Now + interval, Interval = interval, Repeating = cb };
            _timers.Add(t);
            return t.Id;
        }

        public void Remove(int id)
        {
            _timers.RemoveAll(t => t.Id == id);
        }

        // Runs the timers due at `now`; a callback may add or remove timers.
        public void Process(long now)
        {
            // FindAll takes a snapshot, so callbacks can change _timers without breaking the loop.
            // Timers added during the pass wait for the next Process.
            foreach (var t in _timers.FindAll(t => t.Due <= now))
            {
                // Skips timers that an earlier callback in this same pass removed.
                if (!_timers.Contains(t))
                    continue;
                if (t.Interval == 0)
                {
                    // The timer is removed before its callback, so the callback can schedule a new
                    // timer without it being dropped.
                    _timers.Remove(t);
                    t.Once(t.Id);
                }
                else
                {
                    // The next run is counted from `now`, not from the old Due. A late Process
                    // therefore runs each repeating timer once, with no catch-up runs.
                    t.Due = now + t.Interval;
                    t.Repeating(now);
                }
            }
        }
    }
}
