namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Arguments for the <see cref="EngineWindows.OnItemsChangeAfter"/> event.
    /// </summary>
    public class ItemsChangeAfterEventArgs : ItemsChangeEventArgs
    {
        /// <summary>
        /// Constructs new instance of <see cref="ItemsChangeAfterEventArgs"/>.
        /// </summary>
        /// <param name="result">Operation result.</param>
        /// <param name="direction">Operation Synchronization direction.</param>
        /// <param name="operationType">Type of operation.</param>
        /// <param name="path">Path to the changed file or folder in local file system.</param>
        /// <param name="fsItemType">File system item type. Can be null for move and delete.</param>
        /// <param name="metadata">Custom User metadata for the changed item.</param>
        /// <param name="targetPath">For copy and move opration specifies the target path.</param>
        /// <param name="remoteStorageItemId">Remote storage identifier.</param>
        /// <param name="engine">File system engine.</param>
        /// <param name="processInfo">Operation initiator information.</param>
        /// <param name="operationContext">The context the operation is executed in.</param>
        /// <param name="resultContext">The operation result context.</param>
        /// <param name="source">Operation source.</param>
        internal ItemsChangeAfterEventArgs(
            OperationResult result, SyncDirection direction, OperationType operationType, string path, FileSystemItemType? fsItemType, IMetadata[] metadata, string targetPath, byte[] remoteStorageItemId, EngineWindows engine, string processInfo, IOperationContext operationContext, IResultContextBase resultContext, OperationSource source = OperationSource.User)
            : base(NotificationTime.After, result, direction, operationType, path, fsItemType, metadata, targetPath, remoteStorageItemId, engine, processInfo, operationContext, resultContext, source)
        {  }
        
    }
}
