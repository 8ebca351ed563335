using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Base file system filter.
    /// </summary>
    public abstract class FileSystemFilter : IFileSystemFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemFilter"/> class.
        /// </summary>
        protected FileSystemFilter()
        {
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
        public virtual async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext operationContext)
        {
            // The context is optional. With null, nothing is recorded and the filter still returns
            // false.
            if (operationContext != null)
            {
                // This records which filter handled the operation. Derived filters call the base
                // first, so the last filter to run is the one stored.
                operationContext.Filter = this;
            }
            // False by default means stop the chain and hydrate. Derived filters return true only
            // for the cases they choose to skip.
            return false;
        }
    }
}
