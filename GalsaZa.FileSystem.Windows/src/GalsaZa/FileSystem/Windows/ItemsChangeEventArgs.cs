using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Base class for the <see cref="EngineWindows.OnItemsChangeProgress"/> and <see cref="EngineWindows.OnItemsChangeAfter"/> events.
    /// </summary>
    public abstract class ItemsChangeEventArgs : EventArgs, IItemsChange
    {
        /// <summary>
        /// Operation notification time. 
        /// </summary>
        /// <remarks>
        /// Update tasks are executed with <see cref="NotificationTime.Before"/> notification time.
        /// <para>Non-placholder operations are executed with <see cref="NotificationTime.Progress"/> and  <see cref="NotificationTime.After"/> notification time.</para>
        /// <para>Other operations are executed with <see cref="NotificationTime.After"/> notification time.</para>
        /// </remarks>
        public NotificationTime NotificationTime { get; }

        /// <summary>
        /// Operation result.
        /// </summary>
        public OperationResult Result { get; }

        /// <summary>
        /// Synchronization direction.
        /// </summary>
        public SyncDirection Direction { get; }

        /// <summary>
        /// Type of operation.
        /// </summary>
        public OperationType OperationType { get; }

        /// <summary>
        /// Operation data source.
        /// </summary>
        public OperationSource Source { get; }

        /// <summary>
        /// Items that participate in this operation.
        /// </summary>
        /// <remarks>
        /// <para>For copy and move operations this array includes a single item: the source.</para>
        /// <para>For other operations this array can contain file or folders. For folders this array will include folder and all its child files and sub-folders of any level.</para>
        /// <para>File system monitor will report each file or folder in a single operation.</para>
        /// </remarks>
        public ChangeEventItem[] Items { get; } = new ChangeEventItem[0];

        /// <summary>
        /// Optional component name passed to ExportFileSystem or ExportFolder.
        /// </summary>
        public string ComponentName { get; }

        /// <summary>
        /// Remote storage identifier of the source item.
        /// </summary>
        public byte[] RemoteStorageItemID { get; }

        /// <summary>
        /// Gets file system operation context, which is an argument provided in OnPropfindFileOrFolder file system callback. Can be null for automatic operations sent by the file system.
        /// </summary>
        public IOperationContext OperationContext { get; }

        /// <summary>
        /// Gets file system operation result context, is an argument provided in OnPropfindFileOrFolder file system callback. Can be null for automatic operations sent by the file system.
        /// </summary>
        public IResultContextBase ResultContext { get; }
        
        /// <summary>
        /// Parent of the <see cref="Items"/> in this operation.
        /// </summary>
        public ChangeEventItem Parent { get; internal set; }

        /// <summary>
        /// Constructs new instance of <see cref="ItemsChangeEventArgs"/>.
        /// </summary>
        /// <param name="notificationTime">Notification time.</param>
        /// <param name="result">Operation result.</param>
        /// <param name="direction">Synchronization direction.</param>
        /// <param name="operationType">Type of operation.</param>
        /// <param name="path">Path to the changed file or folder in local file system.</param>
        /// <param name="fsItemType">File system item type.</param>
        /// <param name="metadata">Custom User metadata.</param>
        /// <param name="targetPath">For copy and move opration specifies the target path.</param>
        /// <param name="remoteStorageItemId">Remote storage identifier.</param>
        /// <param name="engine">File system engine.</param>
        /// <param name="processInfo">Operation initiator information.</param>
        /// <param name="operationContext">The context the operation is executed in.</param>
        /// <param name="resultContext">The operation result context.</param>
        /// <param name="source">Operation source.</param>
        internal ItemsChangeEventArgs(NotificationTime notificationTime, OperationResult result, SyncDirection direction, OperationType operationType, string path, FileSystemItemType? fsItemType, IMetadata[] metadata, string targetPath, byte[] remoteStorageItemId, EngineWindows engine, string processInfo, IOperationContext operationContext, IResultContextBase resultContext, OperationSource source = OperationSource.User)
        {
            this.NotificationTime = notificationTime;
            this.Result = result;
            this.Direction = direction;
            this.OperationType = operationType;
            this.Source = source;
            // ComponentName receives the target path argument; there is no separate component name
            // parameter.
            this.ComponentName = targetPath;
            this.OperationContext = operationContext;
            this.ResultContext = resultContext;

            // Only the default branch reads this local. Delete, Update and Create store the
            // identifier in RemoteStorageItemID instead.
            byte[] sourceRemoteStorageItemId;
            
            switch (operationType)
            {
                // Copy, move and any other type not listed below always produce exactly one item.
                // RemoteStorageItemID stays null for these operations.
                default:
                    // An explicit identifier wins. Otherwise the first metadata entry's identifier
                    // is used, and the result is null when metadata is null or empty.
                    sourceRemoteStorageItemId = remoteStorageItemId ?? metadata?.FirstOrDefault()?.RemoteStorageItemId;
                    // The item keeps the original path and item type, and only the first metadata
                    // entry.
                    Items = new ChangeEventItem[] { new ChangeEventItem(sourceRemoteStorageItemId, path, fsItemType, metadata?.FirstOrDefault(), processInfo, operationContext?.Properties) };
                    break;

                // For these operation types each metadata entry becomes one child item under the
                // path, and the path argument itself is not added as an item.
                case OperationType.Delete:
                case OperationType.Update:
                case OperationType.Create:
                    this.RemoteStorageItemID = remoteStorageItemId;

                    List<ChangeEventItem> changeEventItems = new List<ChangeEventItem>();
                    // Null metadata yields an empty Items array rather than null.
                    if (metadata != null)
                    {
                        foreach (var m in metadata)
                        {
                            // Null entries are skipped, so Items can be shorter than the metadata
                            // array.
                            if (m is null)
                            {
                                continue;
                            }
                            // The child path is built only when both the parent path and the entry
                            // name are present. For example, "C:\\Sync" and "a.txt" give
                            // "C:\\Sync\\a.txt".
                            string fsItemPath = (path is not null && m.Name is not null) ? System.IO.Path.Combine(path, m.Name) : null;
                            // Anything that is not IFileMetadata is treated as a folder.
                            FileSystemItemType fsItemTypeInner = m is IFileMetadata ? FileSystemItemType.File : FileSystemItemType.Folder;
                            // Placeholder properties are looked up only when a child path and an
                            // engine exist; otherwise they are null.
                            var fileSystemItem = (fsItemPath is not null && engine is not null) ? (engine.Placeholders.FsItem(fsItemPath, fsItemTypeInner).Properties) : null;

                            // No process info is attached to child items.
                            changeEventItems.Add(new ChangeEventItem(m.RemoteStorageItemId, fsItemPath, fsItemTypeInner, m, null, fileSystemItem));
                        }
                    }
                    Items = changeEventItems.ToArray();
                    
                    break;
            }
        }
    }
}
