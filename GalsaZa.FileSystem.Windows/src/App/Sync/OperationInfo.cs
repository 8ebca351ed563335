using GalsaZa.FileSystem;

namespace App.Sync
{
    /// <summary>
    /// Information about a file system operation.
    /// </summary>
    internal class OperationInfo
    {
        /// <summary>
        /// Synchronization direction.
        /// </summary>
        public readonly SyncDirection Direction;

        /// <summary>
        /// Type of operation.
        /// </summary>
        public readonly OperationType Operation;

        /// <summary>
        /// Optional component name.
        /// </summary>
        public readonly string ComponentName;

        /// <summary>
        /// Remote storage identifier.
        /// </summary>
        public readonly byte[] RemoteStorageItemId;

        /// <summary>
        /// Item name.
        /// </summary>
        public string ItemName;

        /// <summary>
        /// File system item type.
        /// </summary>
        public FileSystemItemType? ItemType;

        /// <summary>
        /// File system engine.
        /// </summary>
        public GalsaZa.FileSystem.Windows.EngineWindows Engine;

        /// <summary>
        /// Root path.
        /// </summary>
        public string RootPath;

        /// <summary>
        /// The context the operation is executed in.
        /// </summary>
        public readonly IOperationContext Context = null;

        /// <summary>
        /// Constructs new instance of <see cref="OperationInfo"/>.
        /// </summary>
        /// <param name="direction">Synchronization direction.</param>
        /// <param name="operation">Type of operation.</param>
        /// <param name="itemName">Item name.</param>
        /// <param name="itemType">File system item type.</param>
        /// <param name="componentName">Optional component name.</param>
        /// <param name="remoteStorageItemId">Remote storage identifier.</param>
        /// <param name="engine">File system engine.</param>
        /// <param name="rootPath">Root path.</param>
        /// <param name="context">The context the operation is executed in.</param>
        internal OperationInfo(SyncDirection direction, OperationType operation, string itemName, FileSystemItemType? itemType, string componentName, byte[] remoteStorageItemId, GalsaZa.FileSystem.Windows.EngineWindows engine, string rootPath, IOperationContext context)
        {
            // Direction, Operation, ComponentName, RemoteStorageItemId and Context are readonly
            // and can only be set here. ItemName, ItemType, Engine and RootPath stay writable
            // after construction.
            this.Direction = direction;
            this.Operation = operation;
            this.ItemName = itemName;
            this.ItemType = itemType;
            this.ComponentName = componentName;
            this.RemoteStorageItemId = remoteStorageItemId;
            this.Engine = engine;
            this.RootPath = rootPath;
            // Context may be null; the field initializer is overwritten by whatever the caller
            // passes.
            this.Context = context;
        }
    }
}
