using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Sync;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Applies remote storage changes to the user file system: creates, updates and deletes placeholders.
    /// </summary>
    internal class ServerNotificationsCollection : IServerCollectionNotifications, IServerNotifications
    {
        private readonly OperationSource operationSource;
        private readonly EngineWindows engine;
        private readonly bool isSyncIdSupported;
        private readonly ILogger logger;
        private readonly byte[] remoteStorageItemId;
        /// <summary>
        /// Null for an item named by remote ID until GetPath finds it; the found path is kept from
        /// then on.
        /// </summary>
        private string userFileSystemPath;

        internal ServerNotificationsCollection(OperationSource operationSource, string userFileSystemPath, EngineWindows engine, bool isSyncIdSupported, ILogger logger)
        {
            this.operationSource = operationSource;
            this.userFileSystemPath = userFileSystemPath;
            this.engine = engine;
            this.isSyncIdSupported = isSyncIdSupported;
            this.logger = logger;
        }

        internal ServerNotificationsCollection(byte[] remoteStorageItemId, EngineWindows engine, bool isSyncIdSupported, ILogger logger)
            : this(OperationSource.Server, null, engine, isSyncIdSupported, logger)
        {
            this.remoteStorageItemId = remoteStorageItemId;
        }

        /// <summary>The item's path; an item named by its remote storage ID is looked for among the placeholders.</summary>
        private string GetPath()
        {
            if (userFileSystemPath == null)
            {
                ByteArrayComparer comparer = new ByteArrayComparer();
                // The root is checked first, then every entry below it, and the first record
                // holding the same ID wins. When none matches, this throws FileNotFoundException
                // carrying the ID in Base64.
                userFileSystemPath = Directory.EnumerateFileSystemEntries(engine.Path, "*", SearchOption.AllDirectories).Prepend(engine.Path)
                    .FirstOrDefault(path => PlaceholderItem.TryGetItemRecord(path, false, out ItemRecord record, out _) && comparer.Equals(record.RemoteId, remoteStorageItemId))
                    ?? throw new FileNotFoundException(null, Convert.ToBase64String(remoteStorageItemId));
            }
            return userFileSystemPath;
        }

        /// <summary>Creates placeholders for new remote items in the folder, except those a filter skips.</summary>
        public async Task<OperationResult> CreateAsync(IMetadata[] metadata)
        {
            string folderPath = GetPath();
            PlaceholderFolder folder = engine.Placeholders.GetFolder(folderPath);
            // A folder without a readable ID passes null to the handlers.
            folder.TryGetRemoteStorageItemId(out byte[] folderId);
            // Filtering runs before the changing event, so handlers only see the children that
            // will be created.
            IMetadata[] children = await PlaceholderItem.PrepareChildrenAsync(engine, folderPath, metadata, OperationType.Create, default);
            OperationResult result = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Incoming, OperationType.Create, folderPath, FileSystemItemType.Folder, children, logger.ComponentName, folderId, engine, null, null, null, operationSource));
            try
            {
                // A refused operation or an empty list skips creation but still raises the changed
                // event below.
                if (result.IsSuccess && children.Length > 0)
                {
                    folder.TryGetIdentity(out byte[] folderIdentity, out _);
                    result = await folder.UpdateChildrenAsync(children, folderIdentity);
                }
            }
            catch (Exception ex)
            {
                // The exception goes into the result, so the changed event still runs and callers
                // see the failure there.
                result.SetException(ex);
                engine.RiseError(ex.Message, folderPath, null, ex);
            }
            await engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Incoming, OperationType.Create, folderPath, FileSystemItemType.Folder, children, logger.ComponentName, folderId, engine, null, null, null, operationSource));
            return result;
        }

        /// <summary>Updates the item from remote metadata; a file whose content changed is dehydrated so new content is fetched.</summary>
        public async Task<OperationResult> UpdateAsync(IMetadata metadata)
        {
            string path = GetPath();
            FileSystemItemType itemType = metadata is IFileMetadata ? FileSystemItemType.File : FileSystemItemType.Folder;
            // A filtered item counts as success and raises no events.
            if (await engine.FilterAsync(SyncDirection.Incoming, OperationType.Update, path, itemType, null, null))
                return new OperationResult(OperationStatus.Success);

            PlaceholderItem placeholder = engine.Placeholders.FsItem(path, itemType);
            // The item type comes from the metadata, so a PlaceholderFile always has IFileMetadata
            // here. Only the file's ETag decides whether content is fetched again.
            bool contentChanged = placeholder is PlaceholderFile file && file.IsETagChanged((metadata as IFileMetadata).ContentETag);
            OperationResult result = await placeholder.ProcessOperationAsync(operationSource, metadata, contentChanged, true, logger);
            // Only a folder update raises the changed event here, and it uses the parent folder as
            // its path.
            if (placeholder is PlaceholderFolder)
                await engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Incoming, OperationType.Update, Path.GetDirectoryName(path), itemType, new IMetadata[] { metadata }, logger.ComponentName, metadata.RemoteStorageItemId, engine, null, null, null, operationSource));
            return result;
        }

        /// <summary>Deletes the item and its record.</summary>
        public async Task<OperationResult> DeleteAsync()
        {
            string path = GetPath();
            // An item that is not an existing file, including one already gone, is handled as a
            // folder.
            FileSystemItemType itemType = File.Exists(path) ? FileSystemItemType.File : FileSystemItemType.Folder;
            if (await engine.FilterAsync(SyncDirection.Incoming, OperationType.Delete, path, itemType, null, null))
                return new OperationResult(OperationStatus.Success);

            PlaceholderItem placeholder = engine.Placeholders.FsItem(path, itemType);
            placeholder.TryGetRemoteStorageItemId(out byte[] id);
            OperationResult result = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Incoming, OperationType.Delete, path, itemType, new IMetadata[0], logger.ComponentName, id, engine, null, null, null, operationSource));
            // A handler refusal skips the delete but still raises the changed event with that
            // result.
            if (result.IsSuccess)
                result = await placeholder.DeleteAsync();
            await engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Incoming, OperationType.Delete, path, itemType, new IMetadata[0], logger.ComponentName, id, engine, null, null, null, operationSource));
            return result;
        }
    }
}
