using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using Contexts;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Passes a change made in the user file system to the application's item, with the engine's
    /// filters and before and after events around it.
    /// </summary>
    internal class ClientNotificationsImpl : ClientNotificationsBase
    {
        /// <summary>
        /// Null when the path is not a placeholder. ItemType and GetItemAsync both fall back on
        /// that case.
        /// </summary>
        private readonly ItemRecord itemRecord;

        internal ClientNotificationsImpl(string userFileSystemPath, ItemRecord itemRecord, EngineWindows engine, ILogger logger)
            : base(userFileSystemPath, engine, logger)
        {
            this.itemRecord = itemRecord;
        }

        /// <summary>
        /// The record is read once, at construction; a later change on disk does not refresh it.
        /// </summary>
        internal ClientNotificationsImpl(string userFileSystemPath, EngineWindows engine, ILogger logger)
            : this(userFileSystemPath, PlaceholderItem.TryGetItemRecord(userFileSystemPath, engine.dataStore.GetOptions(), out ItemRecord record, out _) ? record : null, engine, logger)
        {
        }

        /// <summary>
        /// Without a record, an existing file counts as File; anything else, including a missing
        /// path, counts as Folder.
        /// </summary>
        private FileSystemItemType ItemType => itemRecord?.ItemType ?? (File.Exists(userFileSystemPath) ? FileSystemItemType.File : FileSystemItemType.Folder);

        /// <summary>Metadata of a local file, for the remote storage.</summary>
        internal static IMetadata GetMetadata(FileInfo fileInfo, IOperationContext operationContext)
        {
            FileMetadata metadata = new FileMetadata { Length = fileInfo.Length };
            Fill(metadata, fileInfo, operationContext);
            return metadata;
        }

        /// <summary>Metadata of a local folder, for the remote storage.</summary>
        internal static IMetadata GetMetadata(DirectoryInfo directoryInfo, IOperationContext operationContext)
        {
            FolderMetadata metadata = new FolderMetadata();
            Fill(metadata, directoryInfo, operationContext);
            return metadata;
        }

        private static void Fill(FileSystemItemMetadata metadata, FileSystemInfo info, IOperationContext operationContext)
        {
            metadata.Name = info.Name;
            metadata.RemoteStorageItemId = operationContext?.RemoteStorageItemId;
            metadata.Attributes = info.Attributes;
            metadata.CreationTime = info.CreationTimeUtc;
            metadata.LastWriteTime = info.LastWriteTimeUtc;
            metadata.LastAccessTime = info.LastAccessTimeUtc;
            // FileSystemInfo exposes no change time, so the last write time stands in for it.
            metadata.ChangeTime = info.LastWriteTimeUtc;
        }

        /// <summary>The application's item, or null when the item is not a placeholder.</summary>
        internal async Task<IFileSystemItem> GetItemAsync()
        {
            if (itemRecord == null)
                return null;
            // Asks the application for a new item object on every call.
            return await engine.GetFileSystemItemAsync(itemRecord.RemoteId, itemRecord.ItemType, new ContextWindows(userFileSystemPath), logger);
        }

        /// <inheritdoc />
        public override async Task<IMetadata> GetMetadataAsync(IResultContextBase resultContext, CancellationToken cancellationToken = default)
        {
            IFileSystemItem item = await GetItemAsync();
            if (item == null)
                return null;
            return await item.GetMetadataAsync(new WindowsOperationContextBase(itemRecord.RemoteId, engine.Placeholders.FsItem(userFileSystemPath, ItemType).Properties), resultContext, cancellationToken);
        }

        /// <summary>Runs <paramref name="operation"/> unless a filter skips it or a before-event handler refuses it.</summary>
        private async Task<OperationResult> RunAsync(OperationType operationType, string newPath, IOperationContext operationContext, IResultContextBase resultContext, Func<IFileSystemItem, Task> operation)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            // A filter match skips everything: no before-event and no operation, and the result
            // stays Success.
            if (await engine.FilterAsync(SyncDirection.Outgoing, operationType, userFileSystemPath, ItemType, newPath, operationContext))
                return result;

            // The before-event always carries an empty metadata array.
            IMetadata[] metadata = new IMetadata[0];
            // This call sits outside the try block, so an exception thrown by a handler reaches
            // the caller.
            result = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Outgoing, operationType, userFileSystemPath, ItemType, metadata, logger.ComponentName, itemRecord?.RemoteId, engine, newPath, operationContext, resultContext, OperationSource.Client));
            if (!result.IsSuccess)
                return result;
            try
            {
                IFileSystemItem item = await GetItemAsync();
                // A missing record or a null item from the application gives NotFound, and no
                // error is raised.
                if (item == null)
                    return result.SetFailed(OperationStatus.NotFound);
                await operation(item);
                result.SetSucess(1);
            }
            catch (Exception ex)
            {
                result.SetException(ex);
                engine.RiseError(ex.Message, userFileSystemPath, newPath, ex, operationContext);
            }
            return result;
        }

        private Task RaiseAfterAsync(OperationResult result, OperationType operationType, string newPath, IOperationContext operationContext, IResultContextBase resultContext, IMetadata metadata = null)
        {
            return engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Outgoing, operationType, userFileSystemPath, ItemType, metadata != null ? new IMetadata[] { metadata } : new IMetadata[0], logger.ComponentName, itemRecord?.RemoteId, engine, newPath, operationContext, resultContext, OperationSource.Client));
        }

        /// <summary>Deletes the item in the remote storage and its record.</summary>
        internal async Task<OperationResult> DeleteAsync(IOperationContext operationContext, IConfirmationResultContext resultContext, CancellationToken cancellationToken)
        {
            OperationResult result = await RunAsync(OperationType.Delete, null, operationContext, resultContext,
                item => item.DeleteAsync(operationContext, resultContext, cancellationToken));
            // The record is keyed by the parent's file ID and the name. It is removed only after a
            // successful remote delete, and stays if the parent ID cannot be read.
            string parent = Path.GetDirectoryName(userFileSystemPath);
            if (result.IsSuccess && NativeFileHelper.TryGetFileId(parent, out ulong? parentId))
                await engine.dataStore.DeleteItemAsync(parentId.Value, Path.GetFileName(userFileSystemPath), cancellationToken);
            return result;
        }

        /// <summary>Moves or renames the item in the remote storage before the move happens locally.</summary>
        internal async Task<OperationResult> MoveToAsync(string targetPath, byte[] targetParentIdentity, ulong fileId, ulong? version, string name, IOperationContext operationContext, IConfirmationResultContext resultContext, CancellationToken cancellationToken)
        {
            // The parent folders are compared case-insensitively: C:\A\x.txt to C:\a\y.txt counts
            // as a Rename, not a Move.
            OperationType operationType = string.Equals(Path.GetDirectoryName(targetPath), Path.GetDirectoryName(userFileSystemPath), StringComparison.InvariantCultureIgnoreCase) ? OperationType.Rename : OperationType.Move;
            // A null parent identity gives a null target parent ID.
            byte[] targetParentId = targetParentIdentity == null ? null : ItemRecord.Deserialize(targetParentIdentity, false).RemoteId;
            OperationResult result = await RunAsync(operationType, targetPath, operationContext, resultContext,
                item => item.MoveToAsync(targetPath, targetParentId, operationContext, resultContext, cancellationToken));
            // The after-event is raised even when a filter skipped the move or a handler refused
            // it.
            await RaiseAfterAsync(result, operationType, targetPath, operationContext, resultContext);
            return result;
        }

        /// <summary>Moves the item's record to its new folder and name once the move is done.</summary>
        internal async Task<OperationResult> MoveToCompletionAsync(string targetPath, byte[] targetParentIdentity, ulong targetParentId, string targetName, ulong fileId, ulong? version, string name, IOperationContext operationContext, IResultContext resultContext, CancellationToken cancellationToken)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            try
            {
                // Without an identity at the target, nothing is saved, and the result stays
                // Success with no count.
                if (PlaceholderItem.TryGetIdentity(targetPath, out byte[] identity, out _))
                {
                    // The old record is keyed by the source parent and name; deleting it leaves
                    // only the record at the new location.
                    string sourceParent = Path.GetDirectoryName(userFileSystemPath);
                    if (NativeFileHelper.TryGetFileId(sourceParent, out ulong? sourceParentId))
                        await engine.dataStore.DeleteItemAsync(sourceParentId.Value, Path.GetFileName(userFileSystemPath), cancellationToken);
                    // FileMode.Create overwrites any record already saved under the target key.
                    await engine.dataStore.SaveAsync(new ItemInfo(ItemType, fileId, targetParentId, targetName), identity, FileMode.Create, cancellationToken);
                    result.SetSucess(1);
                }
            }
            catch (Exception ex)
            {
                result.SetException(ex);
                engine.RiseError(ex.Message, userFileSystemPath, targetPath, ex, operationContext);
            }
            await RaiseAfterAsync(result, OperationType.MoveCompletion, targetPath, operationContext, resultContext);
            return result;
        }

        /// <summary>Lists the folder's children through the application; they reach <paramref name="observer"/>.</summary>
        internal async Task<OperationResult> ListChildrenAsync(string pattern, IOperationContext operationContext, IOperationObserver observer, CancellationToken cancellationToken)
        {
            // Call this only for folders: a non-folder item makes the cast throw.
            IFolder folder = (IFolder)await GetItemAsync();
            if (folder == null)
                return new OperationResult(OperationStatus.NotFound);
            // The observer must implement IFolderListingResultContext.
            await folder.GetChildrenAsync(pattern, operationContext, (IFolderListingResultContext)observer, cancellationToken);
            return (observer as InSyncResultContext)?.Result ?? new OperationResult(OperationStatus.Success);
        }

        /// <summary>Locks the item in the remote storage.</summary>
        internal async Task<OperationResult> LockAsync(FileSystemItemType itemType, bool upgradeLock, IOperationContext operationContext, CancellationToken cancellationToken)
        {
            // An item without ILock counts as a success. upgradeLock selects Manual mode;
            // otherwise Auto is used.
            OperationResult result = await RunAsync(OperationType.Lock, null, operationContext, null,
                item => item is ILock locking ? locking.LockAsync(upgradeLock ? LockMode.Manual : LockMode.Auto, operationContext, cancellationToken) : Task.CompletedTask);
            await RaiseAfterAsync(result, OperationType.Lock, null, operationContext, null);
            return result;
        }

        /// <summary>Unlocks the item in the remote storage.</summary>
        internal async Task<OperationResult> UnlockAsync(FileSystemItemType itemType, IOperationContext operationContext, CancellationToken cancellationToken)
        {
            OperationResult result = await RunAsync(OperationType.Unlock, null, operationContext, null,
                item => item is ILock locking ? locking.UnlockAsync(operationContext, cancellationToken) : Task.CompletedTask);
            await RaiseAfterAsync(result, OperationType.Unlock, null, operationContext, null);
            return result;
        }

        /// <summary>Sends a changed item out: a file's content and metadata, a folder's metadata; then marks it in sync.</summary>
        internal async Task<OperationResult> UpdateAsync(PlaceholderItem placeholder, IOperationContext operationContext, CancellationToken cancellationToken)
        {
            // Collects the application's result and its request to mark the item in sync.
            InSyncResultContext inSync = new InSyncResultContext();
            OperationType operationType = placeholder is PlaceholderFile ? OperationType.Write : OperationType.Update;
            IMetadata written = null;
            OperationResult result = await RunAsync(operationType, null, operationContext, inSync, async item =>
            {
                if (item is IFile file)
                {
                    IFileMetadata metadata = (IFileMetadata)GetMetadata(new FileInfo(placeholder.Path), operationContext);
                    ItemsChangeProgressEventArgs progress = new ItemsChangeProgressEventArgs(SyncDirection.Outgoing, operationType, placeholder.Path, FileSystemItemType.File, new IMetadata[] { metadata }, logger.ComponentName, itemRecord?.RemoteId, engine, null, operationContext, inSync, OperationSource.Client);
                    // FileShare.ReadWrite | Delete lets the user keep editing or delete the file
                    // during the upload. Progress is measured against the length read just before
                    // opening.
                    using (Stream content = new FileSystemAdapter.ProgressStream(new FileStream(placeholder.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), metadata.Length.Value, progress, engine))
                    {
                        written = await file.WriteAsync(metadata, content, operationContext, inSync, cancellationToken);
                    }
                }
                else
                {
                    await ((IFolder)item).WriteAsync((IFolderMetadata)GetMetadata(new DirectoryInfo(placeholder.Path), operationContext), operationContext, inSync, cancellationToken);
                }
                // The placeholder is marked in sync only when the application asked for it, for
                // files and folders alike.
                if (inSync.SetInSync)
                    placeholder.SetInSync(true);
            });
            result.Merge(inSync.Result);
            // written stays null for folders and on failure, so the after-event then carries no
            // metadata.
            await RaiseAfterAsync(result, operationType, null, operationContext, inSync, written);
            return result;
        }

        /// <summary>After dehydration the item holds no local changes; it is in sync while it keeps its recorded name.</summary>
        internal async Task UpdateInSyncStatusAsync(ulong fileId, ulong? version, string name, IOperationContext operationContext, IResultContext resultContext, CancellationToken cancellationToken)
        {
            // The names are compared with ordinal, case-sensitive equality. A null name or a
            // renamed item is not marked in sync.
            if (name != null && name == Path.GetFileName(userFileSystemPath))
                engine.Placeholders.FsItem(userFileSystemPath, ItemType).SetInSync(true);
        }
    }
}
