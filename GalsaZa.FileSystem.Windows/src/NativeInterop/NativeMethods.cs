/*
 * Declares P/Invoke signatures for two user32.dll calls: finding a top-level window by class or
 * title, and finding which thread and process own a window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeInterop
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns IntPtr.Zero when no window matches; a null argument matches any class or title.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPWStr)]string lpClassName, [MarshalAs(UnmanagedType.LPWStr)]string lpWindowName);

        /// <summary>
        /// Returns the owning thread's ID; the process ID comes back through dwProcessId.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint dwProcessId);
    }
}
