using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Filter that intercepts OpenOffice operations and performs operations that will make working with OpenOffice smooth.
    /// Send message to lock the file.
    /// </summary>
    public class LibreOfficeFilter : FileSystemFilter
    {
        /// <summary>
        /// Specify whether to send file contents to cloud storage or not on file close operation (do not upload file content on normal open-close operation). Default is <c>False</c>.
        /// </summary>
        public bool SendContentOnUnlock { get; set; } = false;

        /// <summary>
        /// Specify whether to upload lock owner file to cloud storage. Default False.
        /// Note this flag affects only new created lock owner files.
        /// Existing files will remain in the file system, but not on the server.
        /// </summary>
        public bool SyncOwnerFile { get; set; } = false;

        /// <summary>
        /// Metadata extenisons.
        /// </summary>
        public static List<string> Extensions = new List<string>() { aea.LocalizedStrings.cC(), aea.LocalizedStrings.cc(), aea.LocalizedStrings.cD(), aea.LocalizedStrings.cd(), aea.LocalizedStrings.cE(), aea.LocalizedStrings.ce() };

        /// <summary>
        /// Initializes a new instance of the <see cref="LibreOfficeFilter"/> class.
        /// </summary>
        /// <param name="syncOwnerFile">Send lock-owner file to server.</param>
        public LibreOfficeFilter(bool syncOwnerFile = false) : base()
        {
            // Only lock files created after this is set are affected. Existing lock files stay
            // local either way.
            SyncOwnerFile = syncOwnerFile;
        }

        /// <summary>
        /// Indicates that OS is accessing this file item and that a hydration might be required to complete OS operation.
        /// Use this event to check if the source of access is important to your AutoLock in this file system item.
        /// </summary>
        /// <param name="direction">Operation direction.</param>
        /// <param name="operationType">Operation that is performed by some program on a file system item.</param>
        /// <param name="path">Full path to file system item.</param>
        /// <param name="itemType">Type of file system item for which this filter is being called.</param>
        /// <param name="newPath">New path of the file or folder for use only in <see cref="OperationType.Move"/>
        /// and <see cref="OperationType.Rename"/> events.</param>
        /// <param name="operationContext">Operation metadata (optional).</param>
        /// <returns>Returns <c>true</c> to skip the filter and proceed to executing next filter if any. Returns <c>false</c> to skip next filters,
        /// hydrate file and execute OS operation.</returns>
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext operationContext)
        {
            // Called first so the context records this filter before any early return.
            await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);

            if (itemType == FileSystemItemType.Folder)
            {
                return false;
            }

            // Skip the lock file unless it is synchronized.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Lock files are skipped only while owner files are not synced. Temp files are
                // skipped in both cases.
                if (!this.SyncOwnerFile && IsLockFile(path))
                {
                    return true;
                }

                // Skip temporary files.
                if (IsTempFile(path))
                {
                    return true;
                }
            }

            // The same checks are applied to the target so that a rename into a lock or temp name
            // is also skipped.
            if (!string.IsNullOrWhiteSpace(newPath))
            {
                if (!this.SyncOwnerFile && IsLockFile(newPath))
                {
                    return true;
                }

                // Skip temporary files.
                if (IsTempFile(newPath))
                {
                    return true;
                }
            }

            switch (operationType)
            {
                case OperationType.Update:
                case OperationType.Unlock:
                    // Update and unlock are held back only when SendContentOnUnlock is set and
                    // the document's lock file exists on disk, until LibreOffice closes it.
                    if (this.SendContentOnUnlock)
                    {
                        if (HasLockFile(path))
                        {
                            return true;
                        }
                    }
                    break;

                case OperationType.Create:
                    // A create is skipped whenever a lock file exists, whatever
                    // SendContentOnUnlock is set to.
                    if (HasLockFile(path))
                    {
                        return true;
                    }
                    break;

                case OperationType.Rename:
                case OperationType.Move:
                    // newPath may be null here. IndexOf on null would throw, so Rename and Move
                    // are expected to carry a target.
                    if (FilterHelper.ContainsOfficeMarker(newPath))
                    {
                        // On file rename or move which we do not require to unlock.
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Checks if a path is a temporary file created while saving a document.
        /// </summary>
        /// <param name="path">Full path to file.</param>
        /// <returns>True if it's a temporary file, false otherwise.</returns>
        private static bool IsTempFile(string path)
        {
            string file = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // Only files with this one extension can be temp files. Every other extension returns
            // false, whatever its name.
            if (ext.Equals(aea.LocalizedStrings.CJ(), StringComparison.InvariantCultureIgnoreCase))
            {
                // Any stem of exactly 13 characters with this extension counts as temp, so a real
                // file with such a name is skipped too.
                if (file.Length == 13)
                {
                    return true;
                }

                //Exclude all save operations.
                if (file.IndexOf(aea.LocalizedStrings.CY(), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }

                if (file.IndexOf(aea.LocalizedStrings.Cy(), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }

                if (file.IndexOf(aea.LocalizedStrings.CZ(), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }

                if (file.IndexOf(aea.LocalizedStrings.Cz(), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }

                if (file.IndexOf(aea.LocalizedStrings.cA(), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }

                if (file.IndexOf(aea.LocalizedStrings.ca(), StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a path is equal to our lockfile-file name path.
        /// This file is created by LibreOffice and helps to detect document edit state.
        /// </summary>
        /// <param name="path">Full path to file.</param>
        /// <returns>True if it's a LibreOffice lock file, false otherwise.</returns>
        private static bool IsLockFile(string path)
        {
            // The prefix and suffix tests are ordinal and case-sensitive, unlike the temp-file
            // tests.
            string file = Path.GetFileName(path);
            return file.StartsWith(aea.LocalizedStrings.cB()) && file.EndsWith(aea.LocalizedStrings.cb());
        }

        /// <summary>
        /// Checks if lockfile-file for office file exists.
        /// </summary>
        /// <param name="path">Full path to file.</param>
        /// <returns>True if the LibreOffice lock file exists, false otherwise.</returns>
        internal static bool HasLockFile(string path)
        {
            // Each call checks the disk, so the result can change between calls.
            return GetLockFilePath(path) != null;
        }


        /// <summary>
        /// Prepends a lockfile-file name before file name.
        /// </summary>
        /// <param name="path">Path to file to preapend.</param>
        /// <returns>Path to the lock file if it exists, null otherwise.</returns>
        private static string GetLockFilePath(string path)
        {
            string lockFilePath = null;
            // Only the platform separator is searched. A path without one, or a file without an
            // extension, has no lock file.
            int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
            if (pos != -1 && !String.IsNullOrEmpty(Path.GetExtension(path)))
            {
                // The prefix goes in before the file name and the suffix after the full name,
                // extension included, in the same directory.
                lockFilePath = path.Insert(pos + 1, aea.LocalizedStrings.cB());
                lockFilePath += aea.LocalizedStrings.cb();
                // Only a lock file that exists counts. The path is built but not returned when the
                // file is missing.
                if (File.Exists(lockFilePath))
                {
                    return lockFilePath;
                }
            }

            return null;
        }

    }
}
