using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using Contexts;
using Handlers;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Sends local changes out: a new file or folder is created in the remote storage and becomes a
    /// placeholder; a placeholder that is no longer in sync sends its content or metadata.
    /// Changes come from a watcher on the sync root and from <see cref="ReportFileUpdated"/>.
    /// </summary>
    internal class StorageCache
    {
        private readonly string path;
        private readonly EngineWindows engine;
        private readonly ILogger logger;
        /// <summary>
        /// Used as a set of paths; the value is never read. TryAdd drops duplicates, so a burst of
        /// events for one path queues it once.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> pending = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// The count starts at 0 and rises by one for each newly queued path. Each count wakes one
        /// round.
        /// </summary>
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        private FileSystemWatcher watcher;
        private CancellationTokenSource stopSource;
        private Task worker = Task.CompletedTask;

        public StorageCache(string path, EngineWindows engine, ILogger logger)
        {
            this.path = path;
            this.engine = engine;
            this.logger = logger.CreateLogger(nameof(StorageCache));
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            stopSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Deletions are not watched, and ReportFileUpdated ignores Deleted as well. Only
            // creates, writes and renames lead to work.
            watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size };
            watcher.Created += (sender, e) => ReportFileUpdated(e.ChangeType, e.FullPath);
            watcher.Changed += (sender, e) => ReportFileUpdated(e.ChangeType, e.FullPath);
            // A rename reports only the new full path.
            watcher.Renamed += (sender, e) => ReportFileUpdated(e.ChangeType, e.FullPath);
            watcher.EnableRaisingEvents = true;
            CancellationToken token = stopSource.Token;
            worker = Task.Run(() => RunAsync(token));
        }

        public async Task StopAsync()
        {
            if (watcher != null)
            {
                // Events are turned off before the worker is cancelled, so nothing is queued after
                // stop. The await then waits for the current item to finish or cancel.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
            stopSource?.Cancel();
            await worker;
        }

        /// <summary>Queues a created or changed item for sending out.</summary>
        public void ReportFileUpdated(WatcherChangeTypes changeType, string path)
        {
            if (changeType == WatcherChangeTypes.Deleted)
                return;
            // Release happens only when the path was not already queued. A path removed for
            // processing and changed again is queued again.
            if (pending.TryAdd(path, true))
                signal.Release();
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await signal.WaitAsync(token);
                    // Changes come in bursts while an item is written; a short pause lets them settle.
                    await Task.Delay(engine.pollingInterval / 4, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Keys is a snapshot, so paths queued during this loop wait for the next round.
                foreach (string itemPath in pending.Keys)
                {
                    // The path is removed before it is processed, so a change made while it is
                    // sent queues it again.
                    pending.TryRemove(itemPath, out _);
                    try
                    {
                        await ProcessAsync(itemPath, token);
                    }
                    catch (Exception ex)
                    {
                        // A failing item is logged and the round goes on with the rest.
                        logger.LogError(ex.Message, itemPath, null, ex);
                    }
                }
            }
        }

        /// <summary>Sends one local item out, if it needs it.</summary>
        internal async Task ProcessAsync(string itemPath, CancellationToken token)
        {
            // A name with ':' is an item's alternate data stream where the host keeps streams as
            // sibling files; Windows file names cannot hold ':'.
            bool isFile = File.Exists(itemPath);
            // && binds tighter than ||: the item is skipped if it is neither file nor folder, or
            // if it is a stream, the root, or an open file.
            if (!isFile && !Directory.Exists(itemPath) || Path.GetFileName(itemPath).Contains(':') || engine.IsRootPath(itemPath) || engine.SyncService.OpenFiles.Contains(itemPath))
                return;

            FileSystemItemType itemType = isFile ? FileSystemItemType.File : FileSystemItemType.Folder;
            PlaceholderItem placeholder = engine.Placeholders.FsItem(itemPath, itemType);
            (bool exists, bool? isPlaceholder, ErrorInfo _) = await placeholder.GetHydrationStateAsync();
            // The item may have been removed since the existence check above.
            if (!exists)
                return;

            // null counts as not a placeholder, so the item is created remotely.
            if (isPlaceholder != true)
            {
                await CreateAsync(placeholder, itemType, token);
                return;
            }

            // Writing to a placeholder takes it out of sync; its content then goes out.
            if (PlaceholderItem.TryGetInSync(itemPath, out bool? inSync, out _) && inSync == false)
            {
                await new ClientNotificationsImpl(itemPath, engine, logger).UpdateAsync(placeholder, new WindowsOperationContextBase(null, placeholder.Properties), token);
            }
        }

        /// <summary>Creates a new local item in the remote storage and makes it a placeholder.</summary>
        private async Task CreateAsync(PlaceholderItem placeholder, FileSystemItemType itemType, CancellationToken token)
        {
            string itemPath = placeholder.Path;
            string parentPath = Path.GetDirectoryName(itemPath);
            PlaceholderFolder parent = engine.Placeholders.GetFolder(parentPath);
            // While the parent has no remote id, the item stays a regular file. It is looked at
            // again only on its next change.
            if (!parent.TryGetRemoteStorageItemId(out byte[] parentId))
                return;

            WindowsOperationContextBase context = new WindowsOperationContextBase(parentId, parent.Properties);
            // A true filter result skips the item.
            if (await engine.FilterAsync(SyncDirection.Outgoing, OperationType.Create, itemPath, itemType, null, context))
                return;

            IMetadata metadata = itemType == FileSystemItemType.File
                ? ClientNotificationsImpl.GetMetadata(new FileInfo(itemPath), context)
                : ClientNotificationsImpl.GetMetadata(new DirectoryInfo(itemPath), context);
            metadata.RemoteStorageParentItemId = parentId;

            // This runs before the try. The early return below still goes through finally, so
            // every Changing event gets a Changed event.
            OperationResult result = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Outgoing, OperationType.Create, parentPath, itemType, new IMetadata[] { metadata }, logger.ComponentName, parentId, engine, null, context, null, OperationSource.Filesystem));
            // Stays null when creation fails; the Changed event then gets an empty list.
            IMetadata created = null;
            try
            {
                if (!result.IsSuccess)
                    return;
                IFolder folder = (IFolder)await engine.GetFileSystemItemAsync(parentId, FileSystemItemType.Folder, new ContextWindows(parentPath), logger);
                InSyncResultContext inSync = new InSyncResultContext();
                if (itemType == FileSystemItemType.File)
                {
                    ItemsChangeProgressEventArgs progress = new ItemsChangeProgressEventArgs(SyncDirection.Outgoing, OperationType.Create, parentPath, itemType, new IMetadata[] { metadata }, logger.ComponentName, parentId, engine, null, context, inSync, OperationSource.Filesystem);
                    // The share flags let the user keep writing to, or delete, the file during the
                    // upload. The progress total is the length taken when the metadata was built.
                    using (Stream content = new FileSystemAdapter.ProgressStream(new FileStream(itemPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), ((IFileMetadata)metadata).Length.Value, progress, engine))
                    {
                        created = await folder.CreateFileAsync((IFileMetadata)metadata, content, context, inSync, token);
                    }
                }
                else
                {
                    created = await folder.CreateFolderAsync((IFolderMetadata)metadata, context, inSync, token);
                }

                // The local name wins over any name the remote storage returned.
                created.Name = Path.GetFileName(itemPath);
                // The length is read from disk after the upload, not taken from the metadata built
                // before it.
                ulong? length = itemType == FileSystemItemType.File ? (ulong)new FileInfo(itemPath).Length : null;
                // The same bytes go into the placeholder and into dataStore, so both hold the same
                // identity.
                byte[] identity = ItemRecord.CreateFromMetadata(created, engine.dataStore.IncludeProperties(), length).Serialize();
                using (WindowsFileSystemItem item = WindowsFileSystemItem.Open(itemPath, Interop.NativeApi.FileAccessRights.WriteAttributes, FileMode.Open, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (FileSystemAdapter.NativeBuffer buffer = new FileSystemAdapter.NativeBuffer(identity))
                {
                    long usn = 0;
                    // The item is marked in sync only if the create handler set SetInSync.
                    // Otherwise it stays out of sync, and ProcessAsync sends it again on its next
                    // change.
                    FileSystemAdapter.CloudFilterApi.ConvertFlags flags = inSync.SetInSync ? FileSystemAdapter.CloudFilterApi.ConvertFlags.MarkInSync : FileSystemAdapter.CloudFilterApi.ConvertFlags.None;
                    FileSystemAdapter.CloudFilterApi.ConvertToPlaceholder(item.SafeHandle, (IntPtr)buffer, (uint)buffer.GetLength(), flags, ref usn, IntPtr.Zero).ThrowIfFailed(itemPath);
                }
                // FileMode.Create overwrites any record already stored for this item.
                await engine.dataStore.SaveAsync(placeholder.GetItemInfo(), identity, FileMode.Create, token);
                result.Merge(inSync.Result);
                // One item was created.
                if (result.IsSuccess)
                    result.SetSucess(1);
            }
            catch (Exception ex)
            {
                result.SetException(ex);
                // The failure is recorded in the result that the Changed event reports, and it is
                // also raised as an engine error.
                engine.RiseError(ex.Message, itemPath, null, ex, context);
            }
            finally
            {
                await engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Outgoing, OperationType.Create, parentPath, itemType, created != null ? new IMetadata[] { created } : new IMetadata[0], logger.ComponentName, parentId, engine, null, context, null, OperationSource.Filesystem));
            }
        }
    }
}
