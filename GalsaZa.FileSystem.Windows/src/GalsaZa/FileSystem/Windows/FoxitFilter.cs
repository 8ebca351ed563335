using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Filter, used to process Foxit saving process.
    /// </summary>
    public class FoxitFilter : FileSystemFilter
    {
        /// <summary>
        /// Specify whether to send file contents to cloud storage or not on file close operation (do not upload file content on normal open-close operation). Default is <c>False</c>.
        /// </summary>
        public bool SendContentOnUnlock { get; set; } = false;

        /// <summary>
        /// Foxit temporary file extensions.
        /// </summary>
        public static List<string> Extensions = new List<string>() { aea.LocalizedStrings.CX() };

        /// <summary>
        /// Checks if a path is a Foxit temporary file.
        /// </summary>
        /// <param name="path">Full path to file.</param>
        /// <returns>True if it is a Foxit temporary file.</returns>
        private static bool IsTempFile(string path)
        {
            // A null path gives a null extension, and Equals then throws, so callers check for
            // blank paths first.
            string ext = Path.GetExtension(path);
            // The extension compare ignores case, but the name prefix uses the default
            // culture-sensitive, case-sensitive StartsWith.
            return ext.Equals(aea.LocalizedStrings.CX(), StringComparison.InvariantCultureIgnoreCase) &&
                Path.GetFileName(path).StartsWith(aea.LocalizedStrings.Cx());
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

            // Folders are never skipped by this filter.
            if (itemType == FileSystemItemType.Folder)
            {
                return false;
            }

            // A temp file is skipped whether it is the source or, below, the target of the
            // operation.
            if (!string.IsNullOrWhiteSpace(path) && IsTempFile(path))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(newPath) && IsTempFile(newPath))
            {
                return true;
            }

            switch (operationType)
            {
                case OperationType.Rename:
                case OperationType.Move:
                    // newPath may be null here. The marker check calls IndexOf on it and would
                    // throw, so Rename and Move are expected to arrive with a target path.
                    if (FilterHelper.ContainsOfficeMarker(newPath))
                    {
                        // On file rename or move which we do not require to unlock.
                        return true;
                    }
                    break;
            }

            // Any other Foxit operation stops the chain and goes to hydration.
            return false;
        }
    }
}
