/*
 * A nested timing tracer. When Enabled, it writes an indented tree of start, mark and end lines,
 * with elapsed microseconds, into a per-thread buffer. The buffer goes to the debug log when the
 * outermost timer ends or when a mark arrives with no timer open. Start or Start2 push a stopwatch
 * and End pops the latest one, so calls must pair like brackets on the same thread.
 */
using Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace QuameRio
{
    /// <summary>
    /// RT is our runtime analyzer, mainly for the renderer.
    /// We are talking about not only the overhead in rendering but the changes
    /// made to the scene by scripts, init code, timer code, etc.
    /// </summary>
    public static class RT
    {
        /// <summary>
        /// One indent unit per open timer; the padding math subtracts 3 per level to keep lines
        /// near 240 columns.
        /// </summary>
        const string deeper = "│  ";

        struct _Timer
        {
            public Stopwatch Stopwatch;
            public string Name;
        }

        /// <summary>
        /// ThreadStatic fields get no per-thread initializer, so _Start and _Mark create the stack
        /// and buffer lazily on each thread.
        /// </summary>
        [ThreadStatic]
        static Stack<_Timer> __timers;

        [ThreadStatic]
        static StringBuilder __sb;

        static void _Start(string name, string info)
        {
            if (__sb == null)
                __sb = new StringBuilder();

            if (__timers == null)
                __timers = new Stack<_Timer>();

            Stopwatch t = new Stopwatch();
            t.Start();
            for (int i = 0; i < __timers.Count; ++i)
                __sb.Append(deeper);
            if (info != null)
                __sb.AppendLine("┍ " + name + " ➤ " + info + new string(' ', Math.Max(1, 240 - 3 - (name.Length + info.Length) - 3 * __timers.Count)));
            else
                __sb.AppendLine("┍ " + name + new string(' ', Math.Max(1, 240 - name.Length - 3 * __timers.Count)));
            __timers.Push(new _Timer { Name = name, Stopwatch = t });
        }   // _Start

        /// <summary>
        /// Integer ticks divided by ticks per microsecond; with a frequency of 10,000,000, the
        /// divisor is 10.
        /// </summary>
        static long microsecs(Stopwatch t)
        {
            return t.ElapsedTicks / (Stopwatch.Frequency / 1000000);
        }   // microsecs

        static void _Mark(string name)
        {
            if (__sb == null)
                __sb = new StringBuilder();

            if (__timers == null)
                __timers = new Stack<_Timer>();

            // A mark outside any timer is logged at once, without a time.
            if (__timers.Count == 0)
            {
                __sb.AppendLine("  " + name + new string(' ', Math.Max(1, 240 - name.Length - 3 * __timers.Count)) + " ");
                Log.WriteDebug("\n" + __sb.ToString());
                __sb.Clear();
                return;
            }

            _Timer tt = __timers.Peek();
            for (int i = 0; i < __timers.Count; ++i)
                __sb.Append(deeper);

            __sb.AppendLine("  " + name + new string(' ', Math.Max(1, 240 - name.Length - 3 * __timers.Count)) + " " + microsecs(tt.Stopwatch).ToString() + "μs"); 
        }   // _Mark

        /// <summary>
        /// The closing line sits at the parent's depth and shows the total time since Start.
        /// Closing the outermost timer logs and clears the whole tree.
        /// </summary>
        static void _End()
        {
            _Timer tt = __timers.Pop();
            tt.Stopwatch.Stop();

            for (int i = 0; i < __timers.Count; ++i)
                __sb.Append(deeper);
            __sb.AppendLine("┕ " + tt.Name + new string(' ', Math.Max(1, 240 - tt.Name.Length - 3 * __timers.Count)) + " " + microsecs(tt.Stopwatch).ToString() + "μs");

            if (__timers.Count == 0)
            {
                Log.WriteDebug("\n" + __sb.ToString());
                __sb.Clear();
            }
        }   // _End

        /// <summary>
        /// Logs whatever is buffered, even mid-tree; open timers stay on the stack.
        /// </summary>
        static public void Flush()
        {
            if (__sb == null)
                return;
            Log.WriteDebug("\n" + __sb.ToString());
            __sb.Clear();
        }

        /// <summary>
        /// Checked on each call, so changing it between Start and End leaves the stack unbalanced.
        /// </summary>
        public static bool Enabled = false;

        public static void Start(string name)
        {
            if (Enabled)
                _Start(name, null);
        }   // Start

        public static void Start2(string name, string fmt, params object[] args)
        {
            if (Enabled)
                _Start(name, string.Format(fmt, args));
        }

        public static void Mark(string name)
        {
            if (Enabled)
                _Mark(name);
        }   // Mark

        public static void Mark(string name, params object[] args)
        {
            if (Enabled)
                _Mark(string.Format(name, args));
        }   // Mark

        public static void End()
        {
            if (Enabled)
                _End();
        }   // End

    }
}
