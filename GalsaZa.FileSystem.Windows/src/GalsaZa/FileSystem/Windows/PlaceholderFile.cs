using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using Contexts;
using FileSystemAdapter;
using Handlers;
using aea;
using Microsoft.Win32.SafeHandles;
using FileAccessRights = Interop.NativeApi.FileAccessRights;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Represents a placeholder file.
    /// </summary>
    public class PlaceholderFile : PlaceholderItem
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int FileAttributePinned = 0x80000;
        private const int FileAttributeUnpinned = 0x100000;

        private ICustomData _customData;

        /// <inheritdoc />
        public override ICustomData Properties
        {
            get
            {
                // Custom data is created on first access and cached for the life of this instance.
                return _customData ??= DataStorage.CreateCustomData(this);
            }
        }

        /// <summary>
        /// Instantiates placeholder file.
        /// </summary>
        /// <param name="engine">Windows engine.</param>
        /// <param name="path">Path to a file on the local file system.</param>
        /// <param name="dataStorage">Local item storage.</param>
        internal PlaceholderFile(EngineWindows engine, string path, DataStorageBase dataStorage) : base(engine, path, dataStorage)
        {
        }

        /// <summary>
        /// Returns the sync state of the file.
        /// </summary>
        internal override async Task<(bool, bool?, ErrorInfo)> GetSyncStateAsync()
        {
            // The sync check succeeds only when both the in-sync state and the parent id can be
            // read; if either fails, the whole check fails and the error of that step is returned.
            if (TryGetInSync(Path, out bool? inSync, out ErrorInfo errorInfo))
            {
                // A placeholder marked in sync is reported as unchanged, and the local store is
                // not consulted.
                if (inSync.Value)
                {
                    return (true, false, errorInfo);
                }

                // Trailing separators are trimmed so that GetDirectoryName returns the parent
                // folder and not the path itself.
                string dir = System.IO.Path.GetDirectoryName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                if (NativeFileHelper.TryGetFileIdWithInfo(dir, out ulong? parentId, out errorInfo))
                {
                    string placeholderName = System.IO.Path.GetFileName(Path);
                    // An item that is not in sync counts as changed only when the store has no
                    // record for its parent id and name; a file the store already knows is
                    // reported as unchanged.
                    bool isChanged = !DataStorage.Contains(parentId.Value, placeholderName);
                    return (true, isChanged, errorInfo);
                }
            }

            return (false, null, errorInfo);
        }


        public void Hydrate(long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            Hydrate(Path, offset, length, fileShare);
        }

        /// <summary>
        /// Populates data for a placeholder file or directory by writing content to it.
        /// </summary>
        /// <remarks>
        /// This method populates the data on a file by retrieving content (for a file) from its sync provider.
        /// The sync provider will receive a CF_CALLBACK_TYPE_FETCH_DATA callback when the content is to be retrieved.
        /// If the placeholder file or directory was unpopulated, https://docs.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_placeholder_state CF_PLACEHOLDER_STATE_ONLINE_ONLY and https://docs.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_placeholder_state CF_PLACEHOLDER_STATE_PARTIAL states are cleared and https://docs.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_placeholder_state CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK and https://docs.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_placeholder_state CF_PLACEHOLDER_STATE_IN_SYNC states are set.
        /// The content retrieval will fail if the platform determines that an existing file already has data that has been synced with the cloud storage.For this reason,
        /// a sync provider should not attempt to retrieve content more than once for any particular file.
        /// This scenario can be detected by checking whether the file already has a cloud marking using CfGetPlaceholderStateFromFileInfo by checking whether the STATE_IN_CLOUD bit in the returned state is set.
        /// </remarks>
        /// <param name="safeHandle">SafeHandle of a file or directory.</param>
        /// <param name="offset">Specifies the starting offset for the read or write operation in local file.</param>
        /// <param name="length">Specifies the number of bytes to read or write in local file.</param>
        /// https://docs.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfhydrateplaceholder
        public static void Hydrate(SafeFileHandle safeHandle, long offset, long length)
        {
            try
            {
                CloudFilterApi.HydratePlaceholder(safeHandle, offset, length, CloudFilterApi.HydrationFlags.None, IntPtr.Zero).ThrowIfFailed(null);
            }
            catch (Win32Exception e)
            {
                ProcessWin32Exception(e);
            }
        }


        /// <inheritdoc cref="Hydrate(SafeFileHandle, long, long)"/>
        /// <remarks path="remarks"/>
        /// <param name="path">File path.</param>
        public static void Hydrate(string path, long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            try
            {
                using (WindowsFileSystemItem item = WindowsFileSystemItem.Open(path, FileAccessRights.ReadWrite, FileMode.Open, fileShare))
                {
                    CloudFilterApi.HydratePlaceholder(item.SafeHandle, offset, length, CloudFilterApi.HydrationFlags.None, IntPtr.Zero).ThrowIfFailed(null);
                }
            }
            catch (Win32Exception e)
            {
                ProcessWin32Exception(e);
            }
        }

        /// <inheritdoc cref="Hydrate(SafeFileHandle, long, long)"/>
        /// <remarks path="remarks"/>
        public bool TryHydrate(long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            return TryHydrateByPath(Path, offset, length, out _, fileShare);        
        }

        /// <inheritdoc cref="TryHydrate(string,long,long,FileShare)"/>
        internal static bool TryHydrateByPath(string path, long offset, long length, out ErrorInfo hResult, FileShare fileShare = FileShare.Delete)
        {
            SafeFileHandle safeHandle = null;
            try
            {
                if (WindowsFileSystemItem.TryGetFileOrFolder(path, FileAccessRights.ReadWrite, FileMode.Open, fileShare, out safeHandle))
                {
                    hResult = CloudFilterApi.HydratePlaceholder(safeHandle, offset, length, CloudFilterApi.HydrationFlags.None, IntPtr.Zero);
                    return hResult.IsSuccess();
                }
                // A handle that exists but is not usable yields the last Win32 error, and a null
                // handle falls back to E_FAIL.
                hResult = safeHandle != null && safeHandle.IsInvalid ? (ErrorInfo)Win32ErrorFactory.GetLastError() : (ErrorInfo)E_FAIL;
                return false;
            }
            finally
            {
                // Close and Dispose both release the same handle; a second release of a SafeHandle
                // does nothing.
                safeHandle?.Close();
                safeHandle?.Dispose();
            }
        }

        /// <inheritdoc cref="Hydrate(SafeFileHandle, long, long)"/>
        /// <remarks path="remarks"/>
        public static bool TryHydrate(SafeFileHandle safeHandle, long offset, long length)
        {
            try
            {
                ErrorInfo result = CloudFilterApi.HydratePlaceholder(safeHandle, offset, length, CloudFilterApi.HydrationFlags.None, IntPtr.Zero);
                return result.IsSuccess();
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc cref="Hydrate(SafeFileHandle, long, long)"/>
        /// <remarks path="remarks"/>
        /// <param name="path">File path.</param>
        public static bool TryHydrate(string path, long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            return TryHydrateByPath(path, offset, length, out _, fileShare);        
        }


        public void Dehydrate(long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            Dehydrate(Path, offset, length, fileShare);
        }

        /// <inheritdoc cref="TryDehydrate(SafeFileHandle, long, long)"/>
        public bool TryDehydrate(long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            return TryDehydrateByPath(Path, offset, length, out _, fileShare);
        }

        /// <inheritdoc cref="TryDehydrate(string,long,long,FileShare)"/>
        internal static bool TryDehydrateByPath(string path, long offset, long length, out ErrorInfo hResult, FileShare fileShare = FileShare.Delete)
        {
            // When the handle cannot be opened, hResult keeps the error from opening the file, and
            // that error decides the return value.
            using (SafeFileHandle safeHandle = WindowsFileSystemItem.TryGetFileOrFolder(path, FileAccessRights.ReadWrite, FileMode.Open, fileShare, out hResult))
            {
                if (!safeHandle.IsInvalid)
                {
                    TryDehydrateByHandle(safeHandle, offset, length, out hResult);
                }
            }

            return hResult.IsSuccess();
        }

        /// <summary>
        /// Dehydrate placeholder file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <param name="offset">Specifies the starting offset  in local file.</param>
        /// <param name="length">Specifies the number of bytes in local file.</param>
        /// <param name="fileShare">Sharing permission for the file.</param>
        public static bool TryDehydrate(string path, long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            return TryDehydrateByPath(path, offset, length, out _, fileShare);
        }

        /// <summary>
        /// Dehydrate placeholder file.
        /// </summary>
        /// <param name="safeHandle">SafeHandle of a file or directory.</param>
        /// <param name="offset">Specifies the starting offset  in local file.</param>
        /// <param name="length">Specifies the number of bytes in local file.</param>
        /// <returns>True if the operation succeeded, false otherwise.</returns>
        public static bool TryDehydrate(SafeFileHandle safeHandle, long offset, long length)
        {      
            return TryDehydrateByHandle(safeHandle, offset, length, out _);
        }

        /// <summary>
        /// Dehydrate placeholder file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <param name="offset">Specifies the starting offset in local file.</param>
        /// <param name="length">Specifies the number of bytes in local file.</param>
        /// <param name="fileShare">Sharing permission for the file.</param>
        public static void Dehydrate(string path, long offset, long length, FileShare fileShare = FileShare.Delete)
        {
            // Dehydration needs write access, so this overload asks for ReadWrite like the
            // path-based Try variant.
            using (WindowsFileSystemItem item = WindowsFileSystemItem.Open(path, FileAccessRights.ReadWrite, FileMode.Open, fileShare))
            {
                 Dehydrate(item.SafeHandle, offset, length);
            }
        }

        /// <inheritdoc cref="Dehydrate(string,long,long,FileShare)"/>
        public static void Dehydrate(SafeFileHandle safeHandle, long offset, long length)
        {
            if (!TryDehydrateByHandle(safeHandle, offset, length, out ErrorInfo hResult))
            {
                // Win32 failures are routed through the shared placeholder handler, and any other
                // failure is rethrown as is.
                Exception e = hResult.ToException(null);
                if (e is Win32Exception win32Exception)
                {
                    ProcessWin32Exception(win32Exception);
                }
                else
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Sets specified ETag to decide if syncing is required or not.
        /// </summary>
        /// <param name="eTag">ETag to set in centent ETag custom property.</param>
        public void SetContentETag(string eTag)
        {
            Properties.SetContentETag(eTag);
        }

        /// <summary>
        /// Dehydrate placeholder file.
        /// </summary>
        /// <returns>True if the operation succeeded, false otherwise.</returns>
        internal static bool TryDehydrateByHandle(SafeFileHandle safeHandle, long offset, long length, out ErrorInfo hResult)
        {
            // A single range is dehydrated, for example offset 0 and length 4096 drops only the
            // first 4096 bytes. No metadata or identity is passed, so those stay unchanged.
            var dehydrateRange = new CloudFilterApi.FileRange
            {
                StartingOffset = offset,
                Length = length
            };

            long updateUsn = 0;
            hResult = NativeMethods.UpdatePlaceholder(
                safeHandle,
                IntPtr.Zero,
                IntPtr.Zero,
                0,
                new CloudFilterApi.FileRange[1]
                {
                    dehydrateRange
                },
                0,
                CloudFilterApi.OpenFileFlags.Dehydrate,
                ref updateUsn,
                IntPtr.Zero);
            return hResult.IsSuccess();
        }

        internal FileDataSizeInfo GetDataSizeInfo()
        {
            using (WindowsFileSystemItem item = WindowsFileSystemItem.Open(Path, FileAccessRights.Read, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                return GetDataSizeInfoByHandle(item.SafeHandle);
            }
        }

        /// <summary>
        /// Updates the placeholder with the remote metadata. If the file cannot be opened
        /// and <paramref name="forceSync"/> is set, the remote content is downloaded into a shadow file.
        /// </summary>
        /// <param name="source">The source initiating the operation.</param>
        /// <param name="metadata">The current metadata of the remote storage file corresponding to the local file.</param>
        /// <param name="forceSync">Whether the placeholder content must be replaced.</param>
        /// <param name="allowOverwrite">Whether the placeholder metadata is written and the change is reported.</param>
        /// <param name="logger">Operation logger.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        internal override async Task<OperationResult> ProcessOperationAsync(OperationSource source, IMetadata metadata, bool forceSync, bool allowOverwrite, ILogger? logger = default, CancellationToken cancellationToken = default)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            logger = logger ?? Engine.Logger;
            // A cancelled token is checked only once, before any work starts; the awaits below do
            // not receive the token.
            if (cancellationToken.IsCancellationRequested)
                return result.SetFailed(OperationStatus.Abort);

            if (!(metadata is IFileMetadata))
                throw new ArgumentException(LocalizedStrings.ItemNotFile(), LocalizedStrings.MetadataParamName());

            var fileInfo = new FileInfo(Path);
            // A read-only file is opened only for writing attributes, because asking for full
            // write access on it would fail.
            FileAccessRights fileAccess = fileInfo.IsReadOnly
                ? FileAccessRights.WriteAttributes
                : FileAccessRights.GenericWrite;
            using (SafeFileHandle safeHandle = WindowsFileSystemItem.TryGetFileOrFolder(Path, fileAccess, FileMode.Open, FileShare.Delete, out ErrorInfo hr))
            {
                // When the file cannot be opened, the result stays PathError even if the shadow
                // download below succeeds; the caller can tell that case apart by ShadowFilePath
                // being set.
                if (hr.IsFailure())
                {
                    result.SetFailed(OperationStatus.PathError);
                    result.Exception = hr.ToException(null);

                    if (forceSync)
                    {
                        // The remote length must be present; a metadata object without a length
                        // throws here.
                        long fileLength = (metadata as IFileMetadata).Length.Value;
                        var transferContext = new WindowsTransferDataContext(metadata.RemoteStorageItemId, 0, fileLength, fileLength, this.Properties);
                        // The cast to FileMetadata throws if the metadata is a different
                        // IFileMetadata implementation.
                        OperationResult shadowResult = await ProcessContentAsync(source, metadata.RemoteStorageItemId, fileLength, (FileMetadata)metadata, transferContext, logger, cancellationToken);
                        if (shadowResult.IsSuccess)
                        {
                            result.ShadowFilePath = shadowResult.ShadowFilePath;
                        }
                    }

                    return result;
                }

                return result = await ProcessHandleAsync(source, safeHandle, metadata, forceSync, allowOverwrite, logger);
            }
        }

        private async Task<OperationResult> ProcessHandleAsync(OperationSource source, SafeFileHandle handle, IMetadata metadata, bool forceSync, bool notifyChanged, ILogger? logger = default)
        {
            OperationResult operationResult = new OperationResult(OperationStatus.Success);
            if (!(metadata is IFileMetadata))
                throw new ArgumentException(LocalizedStrings.ItemNotFile(), LocalizedStrings.MetadataParamName());

            PlaceholderAttributes fileAttributes = (PlaceholderAttributes)File.GetAttributes(Path);
            PlaceholderAttributes pinned = fileAttributes & PlaceholderAttributes.Pinned;
            PlaceholderAttributes unpinned = fileAttributes & PlaceholderAttributes.Unpinned;
            PlaceholderAttributes standard = fileAttributes & PlaceholderAttributes.Standard;

            CloudFilterApi.PlaceholderInfo placeholderInfo = CreatePlaceholderInfo(metadata);
            // Only the standard attribute bits are taken from the local file at this point; the
            // pin bits are added later, depending on the path taken.
            placeholderInfo.BasicInfo.FileAttributes |= standard;

            // The local name is written into the metadata, so the record keeps the name on disk
            // even when the remote name differs.
            metadata.Name = System.IO.Path.GetFileName(Path);

            ItemInfo itemInfo = GetItemInfo();
            // The identity blob is built from the remote metadata version and the current local
            // size, and the same bytes go both to the store and into the placeholder identity.
            byte[] blob = ItemRecord.CreateFromMetadataVersion(metadata, DataStorage.IncludeProperties(), itemInfo.Size).Serialize();
            ErrorInfo hr;

            using (NativeBuffer identityBuffer = new NativeBuffer(blob))
            {
                long usn = 0;
                // The item record goes to the local store before the placeholder is updated, so
                // the store already holds the new version if an update below fails.
                await DataStorage.SaveItemRecordAsync(itemInfo, blob);

                // A pinned file is first updated without its pin state.
                if (forceSync && (fileAttributes & PlaceholderAttributes.Pinned) != 0)
                {
                    hr = CloudFilterApi.UpdatePlaceholder(handle, ref placeholderInfo, (IntPtr)identityBuffer, (uint)identityBuffer.GetLength(), null, 0, CloudFilterApi.OpenFileFlags.MarkInSync, ref usn, IntPtr.Zero);
                    if (hr.IsFailure())
                    {
                        return operationResult.SetException(hr.ToException(null));
                    }
                }

                CloudFilterApi.OpenFileFlags updateFlags = CloudFilterApi.OpenFileFlags.MarkInSync;
                // A forced sync drops the local content together with the metadata update, and the
                // content is fetched again further down only when hydration is allowed.
                if (forceSync)
                {
                    updateFlags |= CloudFilterApi.OpenFileFlags.Dehydrate;
                }

                // With neither flag set, the metadata and identity blob are still written to the
                // local store above, but the placeholder itself is not updated.
                if (notifyChanged || forceSync)
                {
                    // The pin and unpin bits are restored here, after the first update for a
                    // pinned file left them out, so the placeholder keeps its original pin state.
                    placeholderInfo.BasicInfo.FileAttributes |= pinned | unpinned;
                    hr = CloudFilterApi.UpdatePlaceholder(handle, ref placeholderInfo, (IntPtr)identityBuffer, (uint)identityBuffer.GetLength(), null, 0, updateFlags, ref usn, IntPtr.Zero);
                    if (hr.IsFailure())
                    {
                        return operationResult.SetException(hr.ToException(null));
                    }
                    operationResult.SetSucess(1);
                }
            }

            if (notifyChanged)
            {
                WindowsOperationContextBase eventContext = new WindowsOperationContextBase(metadata.RemoteStorageItemId, this.Properties);
                await Engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(operationResult, SyncDirection.Incoming, OperationType.Update, System.IO.Path.GetDirectoryName(this.Path), this.GetFileSystemItemType(), new IMetadata[]
                {
                    metadata
                }, logger.ComponentName, metadata.RemoteStorageItemId, Engine, null, eventContext, null, source));
            }

            if (forceSync)
            {
                string newContentETag = (metadata as IFileMetadata).ContentETag;
                // A null content ETag leaves the stored ETag as it is, so the next comparison in
                // IsETagChanged reports a change.
                if (newContentETag != null)
                {
                    CustomDataExtensions.SetContentETag(this.Properties, newContentETag);
                }
            }

            // Content is hydrated again unless the file is unpinned or recalled on access.
            if (forceSync)
            {
                // Hydration happens when the file is pinned, or when it is neither unpinned nor
                // recall-on-data-access. This is the same rule ProcessContentAsync uses before it
                // downloads.
                if (pinned != 0 || ((fileAttributes & PlaceholderAttributes.RecallOnDataAccess) == 0 && (fileAttributes & PlaceholderAttributes.Unpinned) == 0))
                {
                    // When no change event was raised above, the result is flagged as already
                    // handled, so the caller does not raise a second after-event for this
                    // hydration.
                    if (!notifyChanged)
                        operationResult.AfterEventFired = true;

                    // The whole file is hydrated from offset 0 over the remote length, which
                    // assumes the metadata carries a length.
                    hr = CloudFilterApi.HydratePlaceholder(handle, 0, (metadata as IFileMetadata).Length.Value, CloudFilterApi.HydrationFlags.None, IntPtr.Zero);
                    if (hr.IsFailure())
                    {
                        return operationResult.SetException(hr.ToException(null));
                    }
                }
            }

            return operationResult.SetSucess(1);
        }

        /// <summary>
        /// Reads the remote file content into a shadow file.
        /// </summary>
        private async Task<OperationResult> ProcessContentAsync(OperationSource source, byte[] remoteStorageItemId, long length, IFileMetadata metadata, WindowsTransferDataContext transferContext, ILogger? logger = default, CancellationToken cancellationToken = default)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            IFileMetadata resultMetadata = null;
            try
            {
                try
                {
                    // A missing file ends the download as NotFound, and the after-event in the
                    // finally block still fires.
                    if (!WindowsFileSystemItem.TryGetAttributes(Path, out FileAttributes? attributes))
                    {
                        return result.SetFailed(OperationStatus.NotFound);
                    }

                    PlaceholderAttributes fileAttributes = (PlaceholderAttributes)attributes.Value;
                    PlaceholderAttributes pinned = fileAttributes & PlaceholderAttributes.Pinned;
                    // A file that is unpinned or recall-on-data-access is not downloaded; this is
                    // reported as NotFound, not as a separate status.
                    bool hydrationAllowed = pinned != 0 || ((fileAttributes & PlaceholderAttributes.RecallOnDataAccess) == 0 && (fileAttributes & PlaceholderAttributes.Unpinned) == 0);
                    if (!hydrationAllowed)
                    {
                        return result.SetFailed(OperationStatus.NotFound);
                    }

                    IFileSystemItem remoteItem = await Engine.GetFileSystemItemAsync(remoteStorageItemId, FileSystemItemType.File, new ContextWindows(Path), logger);
                    if (!(remoteItem is IFile))
                        throw new ArgumentException(LocalizedStrings.RemoteItemNotFile());

                    // An existing shadow path is reused and overwritten, so repeated downloads of
                    // the same file share one shadow file.
                    string shadowFilePath = ShadowFilePath;
                    if (shadowFilePath == null)
                    {
                        // This cast assumes the storage provides a cache folder; any other storage
                        // type would cause a null dereference here.
                        string cacheFolder = (DataStorage as CacheFolderProvider).GetCacheFolderPath();
                        Directory.CreateDirectory(cacheFolder);
                        string fileName = System.IO.Path.GetRandomFileName();
                        shadowFilePath = System.IO.Path.Combine(cacheFolder, fileName);
                    }

                    var resultContext = new PendingTransferDataResult();
                    // Handlers may veto the download before anything is written; a failed result
                    // returns early, but the after-event still fires.
                    result = await Engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Incoming, OperationType.ShadowDownload, Path, FileSystemItemType.File, new IFileMetadata[]
                    {
                        metadata
                    }, logger.ComponentName, remoteStorageItemId, Engine, null, transferContext, resultContext, OperationSource.Client));
                    if (!result.IsSuccess)
                    {
                        return result;
                    }

                    using (Stream stream = File.Open(shadowFilePath, FileMode.Create, FileAccess.Write, FileShare.Delete))
                    {
                        resultMetadata = await (remoteItem as IFile).ReadAsync(stream, 0, length, metadata, transferContext, resultContext, cancellationToken);
                        // The path is registered for incoming processing only after ReadAsync
                        // returns without throwing.
                        Engine.SyncService.IncomingPooling.Add(Path);
                    }

                    // The shadow path is saved before the transfer status is checked, so a failed
                    // transfer still leaves its path recorded for reuse.
                    ShadowFilePath = shadowFilePath;
                    if (!resultContext.Result.IsSuccess)
                    {
                        result = resultContext.Result;
                    }
                    else
                    {
                        // A transfer context with no failure is mapped from its HRESULT, giving a
                        // count of 1 on success and 0 otherwise.
                        result = HResultOperationResult.FromHResult((ErrorInfo)resultContext.GetStatus(), resultContext.IsSuccess() ? 1 : 0, null, OperationStatus.Exception);
                    }
                    result.ShadowFilePath = shadowFilePath;
                    return result;
                }
                catch (Exception e)
                {
                    return result.SetException(e);
                }
            }
            finally
            {
                // The after-event always carries an array, which is empty when no metadata came
                // back from the read.
                IMetadata[] items = resultMetadata != null ? new IMetadata[] { resultMetadata } : new IMetadata[0];
                // TryShadowDownloadAsync and ProcessOperationAsync both supply the engine logger
                // when none is given.
                await Engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Incoming, OperationType.ShadowDownload, Path, FileSystemItemType.File, items, logger.ComponentName, remoteStorageItemId, Engine, null, transferContext, null, source));
            }
        }

        /// <summary>
        /// Downloads the remote content of this file into a shadow file.
        /// </summary>
        /// <param name="fileLength">The length of the remote file, or -1 to use the local file length.</param>
        /// <param name="logger">Operation logger.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<OperationResult> TryShadowDownloadAsync(long fileLength = -1, ILogger? logger = default, CancellationToken cancellationToken = default)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            logger = logger ?? Engine.Logger;
            byte[] remoteStorageItemId = null;
            if (cancellationToken.IsCancellationRequested)
                return result.SetFailed(OperationStatus.Abort);

            if (!TryGetRemoteStorageItemId(out remoteStorageItemId, out ErrorInfo hr))
            {
                return result.SetException(hr.ToException(null));
            }

            var fileInfo = new FileInfo(Path);
            // The value -1 means the remote length is unknown, so the current local length is
            // requested instead.
            if (fileLength == -1)
            {
                fileLength = fileInfo.Length;
            }

            var transferContext = new WindowsTransferDataContext(remoteStorageItemId, 0, fileLength, fileLength, this.Properties);
            IFileMetadata metadata = (IFileMetadata)ClientNotificationsImpl.GetMetadata(fileInfo, transferContext);
            return result = await ProcessContentAsync(OperationSource.Client, remoteStorageItemId, fileLength, metadata, transferContext, logger, cancellationToken);
        }

        private string ShadowFilePath
        {
            get
            {
                // The shadow path lives in the item's custom properties, so it persists between
                // calls and between instances of this class.
                if (Properties.TryGetValue(LocalizedStrings.ShadowFilePathKey(), out IDataItem item))
                {
                    if (item.TryGetValue(out string value))
                    {
                        return value;
                    }
                }
                return null;
            }
            set
            {
                Properties.AddOrUpdate(LocalizedStrings.ShadowFilePathKey(), value);
            }
        }

        /// <summary>
        /// Returns true if the file is pinned but its content is not on disk.
        /// </summary>
        public bool HydrationRequired()
        {
            FileAttributes attributes = File.GetAttributes(Path);
            // The raw pinned bit is tested because FileAttributes has no named member for it.
            // Offline marks content that is not on disk.
            return (attributes & FileAttributes.Directory) == 0
                && ((int)attributes & FileAttributePinned) != 0
                && (attributes & FileAttributes.Offline) != 0;
        }

        /// <summary>
        /// Determines if the file is pinned but its content is not on disk.
        /// </summary>
        /// <param name="hydrationRequired">True if hydration is required.</param>
        /// <returns>False if file attributes could not be read.</returns>
        public bool TryHydrationRequired(out bool? hydrationRequired)
        {
            if (WindowsFileSystemItem.TryGetAttributes(Path, out FileAttributes? attributes))
            {
                FileAttributes value = attributes.Value;
                hydrationRequired = (value & FileAttributes.Directory) == 0
                    && ((int)value & FileAttributePinned) != 0
                    && (value & FileAttributes.Offline) != 0;
                return true;
            }

            hydrationRequired = null;
            return false;
        }

        /// <summary>
        /// Returns true if the file is unpinned but its content is on disk.
        /// </summary>
        public bool DehydrationRequired()
        {
            FileAttributes attributes = File.GetAttributes(Path);
            return (attributes & FileAttributes.Directory) == 0
                && ((int)attributes & FileAttributeUnpinned) != 0
                && (attributes & FileAttributes.Offline) == 0;
        }

        /// <summary>
        /// Determines if the file is unpinned, in sync and its content is on disk.
        /// </summary>
        /// <param name="dehydrationRequired">True if dehydration is required.</param>
        /// <returns>False if the state could not be read.</returns>
        public bool TryDehydrationRequired(out bool? dehydrationRequired)
        {
            if (WindowsFileSystemItem.TryGetAttributes(Path, out FileAttributes? attributes))
            {
                FileAttributes value = attributes.Value;
                // A file that is not an unpinned file with content on disk needs no dehydration
                // and reports false. If it does match, the in-sync state decides, so content that
                // is not yet synced is kept.
                if ((value & FileAttributes.Directory) == 0
                    && ((int)value & FileAttributeUnpinned) != 0
                    && (value & FileAttributes.Offline) == 0)
                {
                    // If the in-sync state cannot be read, this falls through and the method
                    // returns false with a null result.
                    if (TryGetInSync(Path, out bool? inSync, out _))
                    {
                        dehydrationRequired = inSync.Value;
                        return true;
                    }
                }
                else
                {
                    dehydrationRequired = false;
                    return true;
                }
            }

            dehydrationRequired = null;
            return false;
        }

        /// <summary>
        /// Deletes the file and its record in the local storage.
        /// </summary>
        internal override async Task<OperationResult> DeleteAsync(CancellationToken cancellationToken = default)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            if (cancellationToken.IsCancellationRequested)
                return result.SetFailed(OperationStatus.Abort);

            string dir = System.IO.Path.GetDirectoryName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            // The parent id is read before the delete, because once the file is gone the store
            // record can only be found by parent id and name.
            if (!NativeFileHelper.TryGetFileIdWithInfo(dir, out ulong? parentId, out ErrorInfo hr))
            {
                return result = HResultOperationResult.FromHResult(hr, 0, null, OperationStatus.Exception);
            }

            string name = System.IO.Path.GetFileName(Path);
            try
            {
                File.Delete(Path);
                result.SetSucess(1);
            }
            catch (DirectoryNotFoundException)
            {
                result.SetFailed(OperationStatus.NotFound);
            }
            catch (FileNotFoundException)
            {
                result.SetFailed(OperationStatus.NotFound);
            }
            catch
            {
                return result.SetFailed(OperationStatus.Failed);
            }

            await DataStorage.DeleteItemAsync(parentId.Value, name, cancellationToken);
            return result;
        }

        /// <summary>
        /// Returns statistics of a placeholder file or directory.
        /// </summary>
        internal static FileDataSizeInfo GetDataSizeInfoByHandle(SafeFileHandle safeHandle)
        {
            CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO fileInfo = CloudFilterApi.GetStruct<CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO>(safeHandle);
            return new FileDataSizeInfo(fileInfo.OnDiskDataSize, fileInfo.ValidatedDataSize, fileInfo.ModifiedDataSize);
        }

        /// <summary>
        /// Get info about placehoder file.
        /// </summary>
        /// <param name="path">Path to file.</param>
        internal static bool TryGetDataSizeInfoByPath(string path, out FileDataSizeInfo fileDataInfo, out ErrorInfo hResult)
        {
            using (SafeFileHandle safeHandle = WindowsFileSystemItem.TryGetFileOrFolder(path, FileAccessRights.Read, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write, out hResult))
            {
                if (!safeHandle.IsInvalid && NativeMethods.TryGetInfo(safeHandle, out CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO fileInfo, out hResult))
                {
                    fileDataInfo = new FileDataSizeInfo(fileInfo.OnDiskDataSize, fileInfo.ValidatedDataSize, fileInfo.ModifiedDataSize);
                    return true;
                }
            }
            fileDataInfo = null;
            return false;
        }

        /// <summary>
        /// Get info about placehoder file.
        /// </summary>
        /// <param name="safeHandle">Safe file handle.</param>
        internal static bool TryGetDataSizeInfoByHandle(SafeFileHandle safeHandle, out FileDataSizeInfo fileDataInfo, out ErrorInfo hResult)
        {
            if (NativeMethods.TryGetInfo(safeHandle, out CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO fileInfo, out hResult))
            {
                fileDataInfo = new FileDataSizeInfo(fileInfo.OnDiskDataSize, fileInfo.ValidatedDataSize, fileInfo.ModifiedDataSize);
                return true;
            }
            fileDataInfo = null;
            return false;
        }

        /// <summary>
        /// Returns true if the content ETag differs from the stored one.
        /// </summary>
        internal bool IsETagChanged(string contentETagNew)
        {
            // A null new ETag always counts as changed, so content with no ETag is synced again
            // every time.
            if (contentETagNew == null)
                return true;

            // When no old ETag is stored, contentETagOld is null and any non-null new ETag counts
            // as changed.
            _ = Properties.TryGetContentETag(out string contentETagOld);
            return contentETagOld != contentETagNew;
        }
    }
}
