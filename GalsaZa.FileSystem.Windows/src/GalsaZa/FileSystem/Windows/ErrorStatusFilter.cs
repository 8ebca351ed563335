using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// This filter skips delete operations for a file or a folder that has the "Error" sync provider status.
    /// If some software saves a new version of the file by saving a modified file to a temp file, then deleting the original file and
    /// finally renaming the temp file this is likely one of the reasons why you see errors when this filter is used.
    /// </summary>
    public class ErrorStatusFilter : FileSystemFilter
    {
        // Whether in-sync items are processed on upload.
        private bool setInSyncProviderStatus = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorStatusFilter"/> class.
        /// </summary>
        /// <param name="updateInSyncItems">Set to <c>true</c> to process uploads of InSync items that have the error status.</param>
        public ErrorStatusFilter(bool updateInSyncItems = false)
        {
            // When set, uploads of error items that are also in sync go through the normal delete
            // path instead of being protected.
            this.setInSyncProviderStatus = updateInSyncItems;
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
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, 
            string newPath, IOperationContext operationContext)
        {
            // This runs before any check so the context names this filter even for operations that
            // are not deletes.
            await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);

            switch (operationType)
            {
                // Protect the item that has the error status from deletion.
                case OperationType.Delete:
                    // A blank path is never protected. If the status cannot be read, the item is
                    // treated as having no error.
                    if (!string.IsNullOrWhiteSpace(path) && 
                        PlaceholderItem.TryGetErrorStatus(path, out bool hasError) && hasError)
                    {
                        // This needs all three: the flag set, an upload, and a successful read of
                        // the in-sync state. If that read succeeds, isInSync must hold a value, or
                        // .Value throws.
                        if (setInSyncProviderStatus && direction == SyncDirection.Upload
                            && PlaceholderItem.TryGetInSync(path, out bool? isInSync, out _) && isInSync.Value)
                        {
                            return false;
                        }

                        // An error item is skipped, so the delete does not reach the next step.
                        return true;
                    }
                    return false;
            }

            // Operations other than deletes are never affected by the error status.
            return false;
        }
    }
}
