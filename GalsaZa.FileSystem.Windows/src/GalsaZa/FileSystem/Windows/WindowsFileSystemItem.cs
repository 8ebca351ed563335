using System;
using System.IO;
using App.Sync;
using FileSystemAdapter;
using Handlers;
using Microsoft.Win32.SafeHandles;
using FileAccessRights = Interop.NativeApi.FileAccessRights;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Open handle to a file or folder.
    /// </summary>
    public class WindowsFileSystemItem : IDisposable
    {
        /// <summary>Handle to the item.</summary>
        public SafeFileHandle SafeHandle { get; }

        private WindowsFileSystemItem(SafeFileHandle safeHandle)
        {
            SafeHandle = safeHandle;
        }

        /// <summary>
        /// Opens a file or folder without data access; throws when it cannot be opened.
        /// </summary>
        public static WindowsFileSystemItem GetFileOrFolder(string path, FileMode mode, FileShare share)
        {
            return Open(path, FileAccessRights.None, mode, share);
        }

        /// <summary>
        /// Opens a file or folder; throws when it cannot be opened.
        /// </summary>
        public static WindowsFileSystemItem Open(string path, FileAccessRights access, FileMode mode, FileShare share)
        {
            SafeFileHandle handle = TryGetFileOrFolder(path, access, mode, share, out ErrorInfo error);
            if (handle.IsInvalid)
            {
                handle.Dispose();
                error.ThrowIfFailed(path);
            }
            return new WindowsFileSystemItem(handle);
        }

        /// <summary>
        /// Reads the Windows attributes of an item; false when it cannot be read, for example when it does not exist.
        /// </summary>
        public static bool TryGetAttributes(string path, out FileAttributes? attributes)
        {
            uint value = Interop.NativeApi.GetFileAttributes(new LongPathString(path));
            attributes = value == uint.MaxValue ? null : (FileAttributes)value;
            return attributes.HasValue;
        }

        /// <summary>
        /// Opens a file or folder; on failure the handle is invalid and <paramref name="error"/> tells why.
        /// </summary>
        public static SafeFileHandle TryGetFileOrFolder(string path, FileAccessRights access, FileMode mode, FileShare share, out ErrorInfo error)
        {
            SafeFileHandle handle = NativeMethods.OpenFile(path, access, share, null, mode, PlaceholderAttributes.BackupSemantics, default);
            error = handle.IsInvalid ? (ErrorInfo)Win32ErrorFactory.GetLastError() : ErrorInfo.Success;
            return handle;
        }

        /// <summary>
        /// Opens a file or folder; on failure returns false and a null handle.
        /// </summary>
        public static bool TryGetFileOrFolder(string path, FileAccessRights access, FileMode mode, FileShare share, out SafeFileHandle handle)
        {
            handle = TryGetFileOrFolder(path, access, mode, share, out ErrorInfo _);
            if (handle.IsInvalid)
            {
                handle.Dispose();
                handle = null;
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            SafeHandle?.Dispose();
        }
    }
}
