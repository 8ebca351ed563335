using System;
using System.IO;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace App.Sync
{
    /// <summary>
    /// File system utility methods.
    /// </summary>
    /// <remarks>
    /// <b>Notice:</b> Methods in this class are for internal use only. The API can and will change.
    /// </remarks>
    internal static class FileSystemHelper
    {


        /// <summary>
        /// Gets whether the item at the specified path is a file.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <param name="isFile">Whether the item is a file.</param>
        /// <returns>True if the item attributes were read, false otherwise.</returns>
        public static bool TryIsFile(string path, out bool? isFile)
        {
            // Returns false and leaves isFile null when the attributes cannot be read.
            if (WindowsFileSystemItem.TryGetAttributes(path, out var attributes))
            {
                isFile = (attributes.Value & FileAttributes.Directory) == 0;
                return true;
            }

            isFile = default;
            return false;
        }

        /// <summary>
        /// Checks if the item is not a directory.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <returns>True if the item is not a directory, false otherwise.</returns>
        public static bool IsNotDirectory(string path)
        {
            // There are only two types of items - files and directories.
            return !IsDirectory(path);
        }

        /// <summary>
        /// Checks if the item is a directory.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <returns>True if the item is a directory, false otherwise.</returns>
        public static bool IsDirectory(string path)
        {
            // File.GetAttributes throws FileNotFoundException or DirectoryNotFoundException when
            // the path is missing.
            FileAttributes attr = File.GetAttributes(path);

            return ((attr & FileAttributes.Directory) == FileAttributes.Directory);
        }

        /// <summary>
        /// Checks if the file or folder exists.
        /// </summary>
        /// <param name="path">Path to file or folder.</param>
        /// <returns>True if the file or folder exists, false otherwise.</returns>
        public static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Returns FileSystemInfo for the specified path.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <returns>FileInfo/DirectoryInfo or null if not found.</returns>
        public static FileSystemInfo? GetFileSystemInfo(string path)
        {
            if (File.Exists(path))
            {
                return new FileInfo(path);
            }
            else if (Directory.Exists(path))
            {
                return new DirectoryInfo(path);
            }

            return null;
        }

        /// <summary>
        /// Is file locked by any process.
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <param name="logger">Logger.</param>
        /// <param name="operationContext">Application context.</param>
        /// <returns>True if the file is locked, false otherwise.</returns>
        internal static bool IsFileLocked(string path, ILogger? logger = null, IOperationContext? operationContext = null)
        {
            try
            {
                // Make sure this is a file, not directory.
                if (IsDirectory(path))
                {
                    return false;
                }

                // Offline files are reported as not locked, so no open attempt is made that could
                // trigger their content to be downloaded.
                if ((File.GetAttributes(path) & FileAttributes.Offline) != 0)
                {
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                // Only FileNotFoundException is caught here. A missing parent directory still
                // throws to the caller.
                return false;
            }

            try
            {
                // The file is opened for reading while others are allowed to read and delete it.
                // An IOException means some other process holds an incompatible share mode.
                using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    // The file was opened and now closes. 
                    fileStream.Close();
                }
            }
            catch (UnauthorizedAccessException)
            {
                // nop
            }
            catch (FileNotFoundException)
            {
                // nop
            }
            catch (IOException)
            {
                return true;
            }

            return false;
        }
    }
}
