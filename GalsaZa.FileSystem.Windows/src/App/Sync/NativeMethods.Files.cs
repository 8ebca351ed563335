using System;
using System.Runtime.InteropServices;

namespace App.Sync
{
    internal partial class NativeMethods
    {
        /// <summary>
        /// STREAM_INFO_LEVELS.
        /// </summary>
        internal enum FindInfoLevel
        {
            Standard = 0,
        }

        /// <summary>
        /// WIN32_FIND_STREAM_DATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FindData
        {
            public long StreamSize;

            /// <summary>Stream name in the form ":name:$DATA".</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260 + 36)]
            public string FileName;
        }

        /// <summary>
        /// Search handle closed with FindClose.
        /// </summary>
        internal class FindHandle : SafeHandle
        {
            /// <summary>
            /// The handle starts as INVALID_HANDLE_VALUE and owns what the P/Invoke stores in it,
            /// so disposing it calls ReleaseHandle.
            /// </summary>
            public FindHandle() : base(new IntPtr(-1), true)
            {
            }

            /// <summary>
            /// FindFirstStreamW returns INVALID_HANDLE_VALUE on failure. Zero counts as invalid
            /// too, so FindClose is never called for either value.
            /// </summary>
            public override bool IsInvalid => handle == IntPtr.Zero || handle == new IntPtr(-1);

            protected override bool ReleaseHandle() => FindClose(handle);
        }

        [DllImport("kernel32.dll", EntryPoint = "DeleteFileW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteFileW(string fileName);

        /// <summary>Deletes a file; the long path form allows paths past MAX_PATH.</summary>
        public static bool DeleteFile(FileSystemAdapter.LongPathString path) => DeleteFileW(path);

        /// <summary>
        /// On failure the returned handle is invalid. Check IsInvalid first, then
        /// Marshal.GetLastWin32Error, which SetLastError keeps.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindFirstStreamW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern FindHandle FindFirstStream(string fileName, FindInfoLevel infoLevel, out FindData findStreamData, uint flags);

        /// <summary>
        /// Returns false at the end of the list as well as on failure; only the last error tells
        /// them apart.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindNextStreamW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FindNextStream(FindHandle findStream, out FindData findStreamData);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FindClose(IntPtr findFile);
    }
}
