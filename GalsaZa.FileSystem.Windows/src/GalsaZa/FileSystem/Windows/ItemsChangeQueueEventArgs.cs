/*
 * Two event-argument types for item changes that differ in when they are raised relative to the
 * change. The queue variant always passes NotificationTime.After, no result context and a
 * file-system source. The before variant passes NotificationTime.Before, forwards a result
 * context, and lets the caller choose the source.
 */
namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Windows file system arguments on local change (create, rename, move, lock, unlock, etc.)
    /// </summary>
    public class ItemsChangeQueueEventArgs : ItemsChangeEventArgs
    {

        internal ItemsChangeQueueEventArgs(SyncDirection direction, OperationType operationType, string path, FileSystemItemType? itemType,
            IMetadata[] metadata, string newPath, byte[] newPlaceholderId, EngineWindows engine, string lockToken, IOperationContext operationContext)
            : base(NotificationTime.After, null, direction, operationType, path, itemType, metadata, newPath, newPlaceholderId,
                engine, lockToken, operationContext, null, OperationSource.Filesystem)
        {
        }




    }

    /// <inheritdoc />
    public class ItemsChangeBeforeEventArgs : ItemsChangeEventArgs
    {
        /// <summary>
        /// Because operationSource defaults to Filesystem, callers pass it only when the change
        /// comes from another source. Every other argument goes to the base constructor as given.
        /// </summary>
        internal ItemsChangeBeforeEventArgs(SyncDirection direction, OperationType operationType, string path, FileSystemItemType? itemType,
            IMetadata[] metadata, string newPath, byte[] newPlaceholderId, EngineWindows engine, string lockToken, IOperationContext operationContext, IResultContextBase resultContext,
            OperationSource operationSource = OperationSource.Filesystem)
            : base(NotificationTime.Before, null, direction, operationType, path, itemType, metadata, newPath, newPlaceholderId,
                engine, lockToken, operationContext, resultContext, operationSource)
        {
        }
    }
}
