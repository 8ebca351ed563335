using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using FileSystemAdapter;
using Handlers;
using Interop;
using GalsaZa.FileSystem.Windows;
using Microsoft.Win32.SafeHandles;


namespace App.Sync
{
    internal class NativeFileHelper
    {
        /// <summary>
        /// Returns full path by joining root folder and file relative path.
        /// </summary>
        /// <param name="path">File relative path.</param>
        /// <param name="rootFolder">Root folder.</param>
        /// <returns>Full path.</returns>
        public static string CombinePath(string path, string rootFolder)
        {
            // The leading separator is trimmed because Path.Combine would otherwise treat the
            // relative path as rooted and drop the root folder; for example "\a\b.txt" under
            // "C:\root" gives "C:\root\a\b.txt".
            return Path.GetFullPath(Path.Combine(rootFolder, path.TrimStart(Path.DirectorySeparatorChar)));
        }


        /// <summary>
        /// Returns file ID for the file assuming the file exists.
        /// </summary>
        /// <param name="fullPath">Full absolute path to the file.</param>
        /// <returns>File ID.</returns>
        internal static ulong GetFileId(string fullPath)
        {
            WindowsFileSystemItem? fileSystemItem = WindowsFileSystemItem.GetFileOrFolder(fullPath, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write);
            // Disposing the item also closes the handle when reading the ID throws, since this
            // overload reports failure by exception rather than by result.
            using (fileSystemItem) // If error occurs any allocated unmanaged resources are realised without waiting for GC.
            {
                return GetFileId(fileSystemItem.SafeHandle);
            }
        }


        /// <summary>
        /// Checks if file exists and returns its file ID.
        /// </summary>
        /// <param name="fullPath">Full absolute path to the file.</param>
        /// <param name="fileId">File ID or <c>null</c> if the file does not exist or we do not have permissions to open and read the file.</param>
        /// <returns><c>true</c> if the file ID was read.</returns>
        internal static bool TryGetFileId(string fullPath, out ulong? fileId)
        {
            SafeFileHandle? safeHandle = null;
            try
            {
                // No access rights are requested, so only the metadata is read; the share mode
                // lets other processes keep reading, writing or deleting the file meanwhile.
                if (WindowsFileSystemItem.TryGetFileOrFolder(fullPath, NativeApi.FileAccessRights.None, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write, out safeHandle))
                {
                    if (TryGetFileIdWithInfo(safeHandle, out fileId, out _))
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // Always close and dispose handles.
                safeHandle?.Close();
                safeHandle?.Dispose();
            }
            fileId = null;
            return false;
        }


        /// <summary>
        /// Checks if file exists and returns its file ID.
        /// </summary>
        /// <param name="fullPath">Full absolute path to the file.</param>
        /// <param name="fileId">File ID or <c>null</c> if the file does not exist or we do not have permissions to open and read the file.</param>
        /// <param name="status">Result of the operation.</param>
        /// <returns><c>true</c> if the file ID was read.</returns>
        internal static bool TryGetFileIdWithInfo(string fullPath, out ulong? fileId, out ErrorInfo status)
        {
            using (SafeFileHandle safeHandle = WindowsFileSystemItem.TryGetFileOrFolder(fullPath, NativeApi.FileAccessRights.None, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write, out status))
            {
                // An invalid handle means the open failed; status already holds the reason from
                // the open call.
                if (!safeHandle.IsInvalid)
                {
                    if (TryGetFileIdWithInfo(safeHandle, out fileId, out status))
                    {
                        return true;
                    }
                }
            }

            fileId = null;
            return false;
        }


        /// <summary>
        /// Gets the file ID.
        /// </summary>
        /// <param name="placeholderSafeHandle">Handle to the file.</param>
        /// <returns><c>ulong</c> value.</returns>
        internal static ulong GetFileId(SafeFileHandle placeholderSafeHandle)
        {
            NativeApi.FileIdInfo fileIdInfo = NativeApi.GetFileInformation<NativeApi.FileIdInfo>((NativeHandle)placeholderSafeHandle, NativeApi.FileInfoByHandleClass.FileIdInfo);
            // The ID is built from the file ID together with the volume serial number, so files on
            // different volumes that share a file ID can be told apart.
            FileIdentity fileIdentity = new FileIdentity(fileIdInfo.FileId.ToUInt64(), fileIdInfo.VolumeSerialNumber);
            return fileIdentity.Id;
        }


        /// <summary>
        /// Tries to get the file ID.
        /// </summary>
        /// <param name="fileSafeHandle">Handle to the file.</param>
        /// <param name="fileId">File ID.</param>
        /// <param name="status">Result of the operation.</param>
        /// <returns><c>true</c> if the file ID was read.</returns>
        internal static bool TryGetFileIdWithInfo(SafeFileHandle fileSafeHandle, out ulong? fileId, out ErrorInfo status)
        {
            if (NativeMethods.TryReadInfo((NativeHandle)fileSafeHandle, NativeApi.FileInfoByHandleClass.FileIdInfo, out NativeApi.FileIdInfo fileIdInfo, out status))
            {
                FileIdentity fileIdentity = new FileIdentity(fileIdInfo.FileId.ToUInt64(), fileIdInfo.VolumeSerialNumber);
                fileId = fileIdentity.Id;
                return true;
            }
            fileId = null;
            return false;
        }


        /// <summary>
        /// Opens file or folder by its file ID.
        /// </summary>
        /// <param name="placeholderSafeHandle">Handle to any item on the same volume.</param>
        /// <param name="fileId">File ID.</param>
        /// <param name="desiredAccess">Requested access.</param>
        /// <param name="fileShare">File share access.</param>
        /// <returns>File handle.</returns>
        private static SafeFileHandle GetMetadatSafeHandle(SafeFileHandle placeholderSafeHandle, ulong fileId, NativeApi.FileAccessRights desiredAccess, FileShare fileShare)
        {
            if (placeholderSafeHandle == null) throw new ArgumentNullException(nameof(placeholderSafeHandle));

            // The descriptor must carry its own size in bytes for the native call to accept it.
            int size = Marshal.SizeOf(typeof(NativeApi.FileIdDescriptor));

            NativeApi.FileIdDescriptor fileIdDescriptor = new NativeApi.FileIdDescriptor
            {
                Type = NativeApi.FileIdType.FileId,                                 //  When this member is the file ID type, the FileId member of the union is used.
                Id = new NativeApi.FileIdDescriptor.FileIdUnion
                {
                    FileId = (long)fileId
                },                                                                  //  Specifies the ordinal number that has been applied to a file in a container.
                Size = (uint)size,                                                  //  The size of the descriptor in bytes.
            };

            // The handle given only selects the volume; the item opened is the one named by the
            // file ID.
            return NativeApi.OpenFileById((NativeHandle)placeholderSafeHandle, ref fileIdDescriptor, desiredAccess, fileShare, null, PlaceholderAttributes.Normal);
        }

        /// <summary>
        /// Any exception or invalid handle counts as not valid, so this never throws for a missing
        /// item.
        /// </summary>
        internal static bool IsValidFileId(SafeFileHandle placeholderSafeHandle, ulong fileId)
        {
            try
            {
                using (SafeFileHandle metadataSafeHandle = GetMetadatSafeHandle(placeholderSafeHandle, fileId, NativeApi.FileAccessRights.None, FileShare.Delete | FileShare.Read | FileShare.Write))
                {
                    if (metadataSafeHandle == null || metadataSafeHandle.IsInvalid)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// On true the caller owns the returned handle and must dispose it; on false the out value
        /// is null.
        /// </summary>
        internal static bool TryOpenById(SafeFileHandle placeholderSafeHandle, ulong fileId, NativeApi.FileAccessRights desiredAccess, FileShare fileShare, out SafeFileHandle? metadataSafeHandle)
        {
            try
            {
                metadataSafeHandle = GetMetadatSafeHandle(placeholderSafeHandle, fileId, desiredAccess, fileShare);
                if (metadataSafeHandle != null && !metadataSafeHandle.IsInvalid)
                {
                    return true;
                }
            }
            catch
            {
                // Do nothing.
            }
            metadataSafeHandle = null;
            return false;
        }
        internal static bool TryGetFilePath(SafeFileHandle placeholderSafeHandle, ulong fileId, out string? fullPath)
        {
            SafeFileHandle? metadataSafeHandle = null;

            try
            {
                if (TryOpenById(placeholderSafeHandle, fileId, NativeApi.FileAccessRights.None, FileShare.Delete | FileShare.Read | FileShare.Write, out metadataSafeHandle))
                {
                    // The first call with a zero-length buffer only asks for the required length;
                    // zero means the call failed.
                    uint bufferSize = NativeApi.GetFinalPathNameByHandle(metadataSafeHandle, null, 0, NativeApi.FinalPathNameFlags.Default);
                    if (bufferSize != 0)
                    {

                        StringBuilder sb = new StringBuilder((int)bufferSize);
                        if (NativeApi.GetFinalPathNameByHandle(metadataSafeHandle, sb, bufferSize, NativeApi.FinalPathNameFlags.Default) != 0)
                        {
                            fullPath = sb.ToString();
                            // Strips the long-path prefix so callers get an ordinary path, for
                            // example "\\?\C:\a.txt" becomes "C:\a.txt" and "\\?\UNC\s\a.txt" becomes "\\s\a.txt".
                            if (fullPath.StartsWith(@"\\?\UNC\"))
                            {
                                fullPath = @"\" + fullPath.Remove(0, 7);
                            }
                            else if (fullPath.StartsWith(@"\\?\"))
                            {
                                fullPath = fullPath.Remove(0, 4);
                            }

                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Disposed on every path, including after a successful path read.
                metadataSafeHandle?.Dispose();
            }

            fullPath = null;
            return false;
        }
    }
}
