using aea;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Filters Photoshop temporary files and close events raised by the process matched below.
    /// </summary>
    public class PhotoshopFilter : FileSystemFilter
    {

        /// <summary>
        /// Whether to send the updated file content to the server shen the user closes the file (i.e. in Photshop) or right away when the user saves the file.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The advantage of updating the file content on close is that Photoshop will automatically display a message box <b>"Someone else has updated <i><file_name></i>"</b> when another user makes changes to the file or <b>"Cannot write <i><file_name></i>"</b> when they update the copy on the server directly.
        /// </para>
        /// <para>
        /// The disadvantage of updating the file on close is that content of the file will change independent of the user closing the file leading to confusion between the file versions.
        /// </para>
        /// <para>
        /// If you chose to update the file content right away, we recommend updating the ETag of the file when locking/unlocking the file so that other users can detect the file has changed when being overwritten.
        /// </para>
        /// </remarks>
        public bool SendContentOnUnlock
        {
            get { return sendContentOnUnlock; }
            set { sendContentOnUnlock = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool sendContentOnUnlock = false;





        /// <inheritdoc />
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext? operationContext)
        {
            // The base result is ignored, as in the other filters.
            await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);

            // Assume  that DIR is synced via another mechanism.
            if (itemType == FileSystemItemType.Folder)
                return false;

            if (!string.IsNullOrWhiteSpace(path))
            {
                if (IsTemporaryFile(path))
                    return true;
            }

            if (!string.IsNullOrWhiteSpace(newPath))
            {
                if (IsTemporaryFile(newPath))
                    return true;
            }

            switch (operationType)
            {
                case OperationType.CloseCompletion:
                    if (operationContext.ProcessInfo != null)
                    {
                        // Any close completion raised by a process whose image path ends with eg()
                        // is filtered, whatever file was closed. The ending is compared without
                        // regard to case.
                        if (operationContext.ProcessInfo.ImagePath.EndsWith(LocalizedStrings.eg(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }

                    break;
                case OperationType.Update:
                    // The same temporary file test already ran on path above, so this case cannot
                    // filter anything more.
                    if (IsTemporaryFile(path))
                        return true;
                    break;
                case OperationType.Move:
                case OperationType.MoveCompletion:
                    if (FilterHelper.ContainsOfficeMarker(newPath))
                        return true;
                    break;
            }
            return false;

        }


        /// <summary>
        /// List of Photoshop file extensions.
        /// </summary>
        public static List<string> Extensions = new List<string>
        {
            LocalizedStrings.cO()
        };

        private static bool IsTemporaryFile(string path)
        {
            var ext = Path.GetExtension(path);
            // The extension comparison here is case-sensitive, unlike the one in the other
            // filters.
            return ext.Equals(LocalizedStrings.CJ()) && Path.GetFileName(path).StartsWith(LocalizedStrings.cn());
        }

        internal static bool IsExcludedPath(string path)
        {
            return false;
        }
    }


}
