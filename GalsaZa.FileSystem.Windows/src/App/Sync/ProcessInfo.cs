using System;
using System.Runtime.InteropServices;
using GalsaZa.FileSystem;

namespace App.Sync
{
    /// <summary>
    /// The process that caused a callback, read from CF_PROCESS_INFO.
    /// </summary>
    internal class ProcessInfo : IProcessInfo
    {
        public uint ProcessId { get; }

        public string ImagePath { get; }

        /// <summary>Reads CF_PROCESS_INFO at <paramref name="processInfo"/>; zero leaves both empty.</summary>
        internal ProcessInfo(IntPtr processInfo)
        {
            if (processInfo == IntPtr.Zero)
                return;
            ProcessId = (uint)Marshal.ReadInt32(processInfo, 4);
            ImagePath = Marshal.PtrToStringUni(Marshal.ReadIntPtr(processInfo, 8));
        }
    }
}
