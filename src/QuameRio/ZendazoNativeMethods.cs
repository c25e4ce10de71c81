/*
 * Declares two Win32 blocking-wait imports. MsgWaitForMultipleObjects, from user32, can also wake
 * on queued window messages that match a wake mask. WaitForMultipleObjects, from kernel32, waits
 * only on the given handles.
 */
using System;
using System.Runtime.InteropServices;

namespace QuameRio
{
    public static class ZendazoNativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "MsgWaitForMultipleObjects")]
        public static extern uint MsgWaitForMultipleObjects(uint nCount, IntPtr[] pHandles, bool bWaitAll, uint dwMilliseconds, uint dwWakeMask);

        [DllImport("kernel32.dll", EntryPoint = "WaitForMultipleObjects")]
        public static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] pHandles, bool bWaitAll, uint dwMilliseconds);
    }
}
