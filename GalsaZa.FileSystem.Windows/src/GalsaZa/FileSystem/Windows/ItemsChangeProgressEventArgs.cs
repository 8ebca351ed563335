namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Arguments for the <see cref="EngineWindows.OnItemsChangeProgress"/> event related to 
    /// transfer of non-placeholder files between remote storage and local file system.
    /// </summary>
    public class ItemsChangeProgressEventArgs : ItemsChangeEventArgs
    {
        /// <summary>
        /// Amount of data in this operation, in bytes already being received or sent to the server.
        /// </summary>
        public long Position { get; internal set; } = -1;

        /// <summary>
        /// Total amount of data in this operation, in bytes. 
        /// </summary>
        public long Length { get; internal set; } = -1;

        /// <summary>
        /// Creates instance of <see cref="ItemsChangeProgressEventArgs"/>.
        /// </summary>
        /// <param name="direction">Synchronization direction.</param>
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
        /// <param name="result">Operation result or null if operation has not yet been executed.</param>
        internal ItemsChangeProgressEventArgs(
            SyncDirection direction, OperationType operationType, string path, FileSystemItemType? fsItemType, IMetadata[] metadata, string targetPath, byte[] remoteStorageItemId, EngineWindows engine, string processInfo, IOperationContext operationContext, IResultContextBase resultContext, OperationSource source = OperationSource.User, OperationResult result = null)
            : base(NotificationTime.Progress, result, direction, operationType, path, fsItemType, metadata, targetPath, remoteStorageItemId, engine, processInfo, operationContext, resultContext, source)
        { }

    }
}
