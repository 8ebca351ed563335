using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using App.Sync;
using FileSystemAdapter;
using Handlers;
using aea;
using FileAccessRights = Interop.NativeApi.FileAccessRights;

namespace GalsaZa.FileSystem.Windows
{
    /// <inheritdoc/>
    public class PlaceholderFolder : PlaceholderItem
    {
        /// <summary>
        /// This is the pinned attribute bit. FileAttributes has no named member for it, so the
        /// value is cast.
        /// </summary>
        private const FileAttributes FileAttributePinned = (FileAttributes)0x00080000;

        private ICustomData? properties;

        /// <inheritdoc/>
        public override ICustomData Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = DataStorage.CreateCustomData(this);
                }
                return properties;
            }
        }

        /// <inheritdoc />
        public bool HydrationRequired()
        {
            // This throws if the path does not exist. Use TryHydrationRequired when the folder may
            // be missing.
            FileAttributes attr = File.GetAttributes(Path);

            bool isDirectory = (attr & FileAttributes.Directory) != 0;
            bool isPinned = (attr & FileAttributePinned) != 0;
            bool isOffline = (attr & FileAttributes.Offline) != 0;
            // All three bits are required: a pinned, offline directory has been asked to stay
            // local but is not yet fully present.
            if (isDirectory && isPinned && isOffline)
                return true;

            return false;
        }

        /// <inheritdoc />
        public bool TryHydrationRequired(out bool? hydrationRequired)
        {
            // A false return means the attributes could not be read. In that case
            // hydrationRequired is null, not false.
            if (WindowsFileSystemItem.TryGetAttributes(Path, out FileAttributes? attr))
            {
                bool isDirectory = (attr.Value & FileAttributes.Directory) != 0;
                bool isPinned = (attr.Value & FileAttributePinned) != 0;
                bool isOffline = (attr.Value & FileAttributes.Offline) != 0;
                if (isDirectory && isPinned && isOffline)
                {
                    hydrationRequired = true;
                    return true;
                }
                else
                {
                    hydrationRequired = false;
                    return true;
                }
            }
            else
            {
                hydrationRequired = null;
                return false; // Item doesn't exist.
            }
        }

        internal PlaceholderFolder(EngineWindows windows, string placeholderFilePath, DataStorageBase dataStorage)
           : base(windows, placeholderFilePath, dataStorage)
        {
        }

        internal override async Task<(bool exists, bool? isPlaceholder, ErrorInfo error)> GetHydrationStateAsync()
        {
            // When the reparse tag cannot be read, the result is "does not exist" with the error
            // kept for the caller.
            if (TryGetReparseTag(Path, out bool? reparseTagFound, out ErrorInfo error))
            {
                // A found tag is reported as existing but not a placeholder, and no file ID lookup
                // is made.
                if (reparseTagFound.Value)
                    return (true, false, error);

                if (NativeFileHelper.TryGetFileIdWithInfo(Path, out ulong? fileId, out error))
                    return (true, !DataStorage.IsRegularFolder(fileId.Value), error);
            }
            return (false, default(bool?), error);
        }

        private ulong? fileId = null;
        internal ulong GetCachedFileId()
        {
            // The ID is read once per instance and then reused, so a later change to the folder's
            // file ID is not seen. GetFileId's failure behaviour decides what happens if the path
            // is gone.
            fileId ??= NativeFileHelper.GetFileId(Path);
            return fileId.Value;
        }

        /// <inheritdoc/>
        internal override async Task<OperationResult> ConvertToPlaceholderAsync(OperationSource source, IMetadata? metadata, bool isSystemFile, bool isReadOnly, ILogger? logger = null, CancellationToken cancellationToken = default)
        {
            // This accepts folder metadata only. Null also fails this check and throws
            // ArgumentException, not ArgumentNullException.
            if (metadata is not IFolderMetadata)
            {
                throw new ArgumentException(LocalizedStrings.MetadataTypeMismatchMessage() + typeof(IFolderMetadata).Name, LocalizedStrings.MetadataParamName());
            }

            // Write-attributes access is enough for UpdatePlaceholder. Delete and read sharing let
            // other handles to the folder stay open during the conversion.
            using (SafeFileHandle hPlaceholder = WindowsFileSystemItem.TryGetFileOrFolder(Path, FileAccessRights.WriteAttributes, FileMode.Open, FileShare.Delete | FileShare.Read, out ErrorInfo error))
            {
                if (error.IsFailure())
                {
                    return HResultOperationResult.FromHResult(error, 0, null, OperationStatus.FileSystemError);
                }

                PlaceholderAttributes attributes = (PlaceholderAttributes)File.GetAttributes(Path);
                PlaceholderAttributes recallAttributes = attributes & PlaceholderAttributes.RecallMask;
                PlaceholderAttributes keepPinState = attributes & PlaceholderAttributes.PinStateMask;
                PlaceholderAttributes keepReadOnly = attributes & PlaceholderAttributes.ReadOnly;

                CloudFilterApi.PlaceholderInfo cloudEntry = CreatePlaceholderInfo(metadata);
                // The read-only bit, recall attributes and pin state are taken from the existing
                // folder and kept, so the conversion does not unpin the folder or change its
                // recall behaviour.
                cloudEntry.BasicInfo.FileAttributes |= keepReadOnly;
                cloudEntry.BasicInfo.FileAttributes |= recallAttributes | keepPinState;

                // The name is set from the local path before the record is serialized, so the
                // stored record matches the folder on disk rather than the name in the incoming
                // metadata.
                metadata.Name = System.IO.Path.GetFileName(Path);
                byte[] record = ItemRecord.CreateFromMetadataDefault(metadata, DataStorage.IsDirectoryMode()).Serialize();
                ItemInfo itemInfo = GetItemInfo();
                // The record is saved before the native update. If UpdatePlaceholder then fails,
                // the stored record still exists while the folder is not marked in sync.
                await DataStorage.SaveItemRecordAsync(itemInfo, record, cancellationToken);

                using (NativeBuffer buffer = new NativeBuffer(record))
                {
                    long usn = 0;
                    // MarkInSync marks the folder as matching the remote state. The record buffer
                    // becomes the placeholder's identity blob.
                    error = CloudFilterApi.UpdatePlaceholder(hPlaceholder, ref cloudEntry, (IntPtr)buffer, (uint)buffer.GetLength(), null, 0, CloudFilterApi.OpenFileFlags.MarkInSync, ref usn, IntPtr.Zero);
                    if (error.IsFailure())
                    {
                        return HResultOperationResult.FromHResult(error, 0, null, OperationStatus.FileSystemError);
                    }
                }
            }

            return new OperationResult(OperationStatus.Completed);
        }

        private static bool SetOnDemandPopulation(SafeFileHandle hFolder, bool enable, out ErrorInfo errorHr)
        {
            long usn = 0;
            CloudFilterApi.OpenFileFlags flags = enable
                ? CloudFilterApi.OpenFileFlags.EnableOnDemandPopulation
                : CloudFilterApi.OpenFileFlags.DisableOnDemandPopulation;
            // Null placeholder info and no identity are passed, so only the population flag
            // changes and the folder's stored identity is left alone.
            errorHr = NativeMethods.UpdatePlaceholder(hFolder, IntPtr.Zero, IntPtr.Zero, 0, null, 0, flags, ref usn, IntPtr.Zero);
            return errorHr.IsSuccess();
        }

        /// <summary>
        /// Enables or disables the on-demand population of a placeholder directory by specifying whether callbacks are invoked when its directory entries are enumerated.
        /// </summary>
        /// <param name="userFileSystemPath">User-file-system path of the placeholder directory for which to enable or disable population of entries on demand.</param>
        /// <param name="enable">Boolean value that specifies whether to enable or disable on-demand population. Pass TRUE to enable on-demand population, or FALSE to disable on-demand population.</param>
        public static void SetOnDemandPopulation(string userFileSystemPath, bool enable)
        {
            if (!TrySetOnDemandPopulation(userFileSystemPath, enable, out ErrorInfo errorHr))
            {
                // This runs only on failure, so ThrowIfFailed throws the error from opening the
                // handle or from the update.
                errorHr.ThrowIfFailed(null);
            }
        }



        /// <summary>
        /// Enables or disables the on-demand population of a placeholder directory by specifying whether callbacks are invoked when its directory entries are enumerated.
        /// </summary>
        /// <param name="userFileSystemPath">User-file-system path of the placeholder directory for which to enable or disable population of entries on demand.</param>
        /// <param name="enable">Boolean value that specifies whether to enable or disable on-demand population. Pass TRUE to enable on-demand population, or FALSE to disable on-demand population.</param>
        /// <returns>
        /// <c>true</c> if placeholder on-demand population state was successfully changed,
        /// <c>false</c> in case of error.
        /// </returns>
        /// <example>
        /// <code>
        /// if (!PlaceholderFolder.TrySetOnDemandPopulation(path, false))
        /// {
        ///     // Handle error.
        /// }
        /// </code>
        /// </example>
        public static bool TrySetOnDemandPopulation(string userFileSystemPath, bool enable)
        {
            // The error detail is discarded. Callers see only success or failure.
            return TrySetOnDemandPopulation(userFileSystemPath, enable, out ErrorInfo _);
        }



        /// <summary>
        /// Set placeholder on-demand population.
        /// </summary>
        /// <param name="userFileSystemPath">User-file-system path of the placeholder directory for which to enable or disable population of entries on demand.</param>
        /// <param name="enable">Boolean value that specifies whether to enable or disable on-demand population. Pass TRUE to enable on-demand population, or FALSE to disable on-demand population.</param>
        /// <param name="errorHr">Returns the error HResult in case of error.</param>
        /// <returns><c>true</c> on success.</returns>
        internal static bool TrySetOnDemandPopulation(string userFileSystemPath, bool enable, out ErrorInfo errorHr)
        {
            // Generic read and write access is requested, and all sharing modes are allowed, so
            // other open handles on the folder do not block the change.
            using (SafeFileHandle hFolder = WindowsFileSystemItem.TryGetFileOrFolder(userFileSystemPath, FileAccessRights.GenericRead | FileAccessRights.GenericWrite, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write, out errorHr))
            {
                // With an invalid handle, errorHr comes from TryGetFileOrFolder and the method returns
                // false.
                if (!hFolder.IsInvalid)
                {
                    return SetOnDemandPopulation(hFolder, enable, out errorHr);
                }
            }

            return false;
        }



        /// <summary>
        /// Creates placeholders for the child items and updates the folder data.
        /// </summary>
        /// <param name="children">Metadata of the child items.</param>
        /// <param name="fileData">Data stored for the folder.</param>
        internal async Task<OperationResult> UpdateChildrenAsync(IMetadata[] children, byte[] fileData)
        {
            OperationResult result = new(OperationStatus.Undefined);

            ulong fileId = GetCachedFileId();
            GCHandle[]? handles = null;
            byte[][]? identities = null;

            try
            {
                CloudFilterApi.PlaceholderEntry[] createInfoArray;
                (createInfoArray, handles, identities) = await CreatePlaceholderItemsAsync(DataStorage.IsDirectoryMode(), fileId, children);

                // With no children, no native call is made and the stored folder data is not
                // updated.
                if (createInfoArray.Length == 0)
                {
                    return result.SetSucess();
                }

                // processed is the count of entries the API handled. It goes into the result so
                // that a partial failure reports how far creation got.
                ErrorInfo errorHr = CloudFilterApi.CreatePlaceholders(Path, createInfoArray, (uint)createInfoArray.Length, CloudFilterApi.CreateFlags.None, out uint processed);

                result = HResultOperationResult.FromHResult(errorHr, processed, null, OperationStatus.FileSystemError);

                if (!result.IsSuccess)
                {
                    return result;
                }

            }
            finally
            {
                // Handles are freed in finally, whether creation succeeded, failed or threw. The
                // entries point into pinned memory, so they must not be freed before
                // CreatePlaceholders returns.
                FreeHandles(handles);
            }

            // This runs only after every child placeholder was created. The identities are the
            // ones returned by CreatePlaceholderItemsAsync, in the same order as children.
            return await (DataStorage as CacheFolderProvider).UpdateFolderAsync(Path, fileId, fileData, children, identities!, default);
        }

        /// <summary>
        /// Deletes the placeholder.
        /// </summary>
        /// <returns>
        /// Operation result. Use <see cref="OperationResult.IsSuccess" /> to determine if the operation was successful.
        /// </returns>        
        internal override async Task<OperationResult> DeleteAsync(CancellationToken cancellationToken = default)
        {
            OperationResult result = new(OperationStatus.Undefined);

            // Cancellation is checked only here. Once the delete starts, the record removal below
            // still uses the token.
            if (cancellationToken.IsCancellationRequested)
            {
                return result.SetFailed(OperationStatus.Canceled);
            }

            if (!NativeFileHelper.TryGetFileIdWithInfo(Path, out ulong? fileId, out ErrorInfo errorHr))
            {
                return result = HResultOperationResult.FromHResult(errorHr, 0, null, OperationStatus.FileSystemError);
            }
            try
            {
                // This deletes recursively, including every child placeholder.
                Directory.Delete(Path, true);
                result.SetSucess(1);
            }
            catch (DirectoryNotFoundException)
            {
                // A folder that is already gone counts as NotFound. Execution still falls through
                // to remove the stored record.
                result.SetFailed(OperationStatus.NotFound);
            }
            catch (FileNotFoundException)
            {
                result.SetFailed(OperationStatus.NotFound);
            }
            catch
            {
                // Any other failure returns without touching the stored record, so the record
                // stays in place while the folder may still exist.
                return result.SetFailed(OperationStatus.InSyncStateAccessFailed);
            }
            // NOTE: Always remove the item data even if the folder is already deleted.
            await DataStorage.DeleteItemRecordAsync(fileId.Value, cancellationToken);
            return result;
        }

        /// <summary>
        /// Converts <paramref name="metadata" /> array of <see cref="IMetadata" /> objects to the unmanaged placeholder entries.
        /// </summary>
        /// <param name="isDirectory">Passed to the creation of each placeholder entry.</param>
        /// <param name="fileId">The identifier of the placeholder's parent item.</param>
        /// <param name="metadata">Array of <see cref="IMetadata" /> objects - files or folder metadata.</param>
        /// <returns>Placeholder entries, GC handles and file identities for provided <see cref="IMetadata" /> objects.</returns>
        internal static async Task<(CloudFilterApi.PlaceholderEntry[], GCHandle[], byte[][])> CreatePlaceholderItemsAsync(bool isDirectory, ulong fileId, IMetadata[] metadata)
        {
            // An empty array is allowed and gives three empty arrays.
            if (metadata == null)
                throw new ArgumentNullException(LocalizedStrings.MetadataCollectionParamName());

            var createInfoArray = new List<CloudFilterApi.PlaceholderEntry>();
            var handles = new List<GCHandle>();
            var identities = new List<byte[]>();

            // Children are converted one at a time. The three lists stay index-aligned, so entry
            // i, handle i and identity i belong to the same child.
            foreach (IMetadata item in metadata)
            {
                (CloudFilterApi.PlaceholderEntry info, GCHandle handle, byte[] customData) = await ToPlaceholderCreateInfo(isDirectory, fileId, item);
                createInfoArray.Add(info);
                handles.Add(handle);
                identities.Add(customData);
            }

            return (createInfoArray.ToArray(), handles.ToArray(), identities.ToArray());
        }

        /// <summary>
        /// Free an array of allocated handles.
        /// </summary>
        /// <param name="handles">Handles to free.</param>
        /// <param name="logger">Logger to log errors.</param>
        internal static void FreeHandles(GCHandle[]? handles, ILogger? logger = null)
        {
            if (handles == null)
                return;

            // Handles that are not allocated are skipped. A failure freeing one handle is logged
            // and the loop continues, so the rest are still freed.
            for (int i = 0; i < handles.Length; i++)
            {
                GCHandle hPersistentCreateInfo = handles[i];
                if (hPersistentCreateInfo.IsAllocated)
                {
                    try
                    {
                        hPersistentCreateInfo.Free();
                    }
                    catch (Exception e)
                    {
                        // When no logger is given, free errors are silently ignored.
                        logger?.LogError(string.Format(LocalizedStrings.FreeHandleErrorFormat(), i), null, null, e, null, null, 477, LocalizedStrings.FreeHandlesMemberName(), LocalizedStrings.SourceFilePath());
                    }
                }
            }
        }
    }
}
