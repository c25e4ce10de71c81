using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Base
{
    // Nested performance timers: PT.Start(name) ... PT.End(); when Enabled, each End logs the time spent.
    public static class PT
    {
        public static bool Enabled { get; set; }

        [ThreadStatic]
        private static Stack<KeyValuePair<string, Stopwatch>> _stack;

        public static void Start(string name)
        {
            if (_stack == null)
                _stack = new Stack<KeyValuePair<string, Stopwatch>>();
            _stack.Push(new KeyValuePair<string, Stopwatch>(name, Stopwatch.StartNew()));
        }

        // Gives the milliseconds since the matching Start.
        public static double End()
        {
            if (_stack == null || _stack.Count == 0)
                throw new InvalidOperationException("PT.End without PT.Start");
            var top = _stack.Pop();
            var ms = top.Value.Elapsed.TotalMilliseconds;
            if (Enabled)
                Log.WriteTrace("[pt] {0}{1}: {2:0.00} ms", new string(' ', 2 * _stack.Count), top.Key, ms);
            return ms;
        }
    }
}
