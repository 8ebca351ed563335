using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using FileSystemAdapter;
using Handlers;
using Microsoft.Win32.SafeHandles;
using FileAccessRights = Interop.NativeApi.FileAccessRights;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// File or folder placeholder in the user file system.
    /// </summary>
    public abstract class PlaceholderItem
    {
        /// <summary>
        /// Sharing read, write and delete lets the item be opened while other handles to it stay
        /// open.
        /// </summary>
        private const FileShare ShareAll = FileShare.Read | FileShare.Write | FileShare.Delete;
        /// <summary>
        /// Appended to the path, this names an alternate data stream of the item. The flag is
        /// whether the stream exists, not what it holds.
        /// </summary>
        private const string ErrorStatusStream = ":ErrorStatus";

        /// <summary>Path of the item.</summary>
        public string Path { get; }

        internal EngineWindows Engine { get; }

        internal DataStorageBase DataStorage { get; }

        /// <summary>Custom data of the item, kept by the engine.</summary>
        public abstract ICustomData Properties { get; }

        internal PlaceholderItem(EngineWindows engine, string path, DataStorageBase dataStorage)
        {
            Engine = engine;
            Path = path;
            DataStorage = dataStorage;
        }

        /// <summary>
        /// Anything that is not a PlaceholderFile counts as a folder.
        /// </summary>
        internal FileSystemItemType GetFileSystemItemType() => this is PlaceholderFile ? FileSystemItemType.File : FileSystemItemType.Folder;

        internal ulong GetFileId() => NativeFileHelper.GetFileId(Path);

        internal bool GetFileId(out ulong? fileId, out ErrorInfo error) => NativeFileHelper.TryGetFileIdWithInfo(Path, out fileId, out error);

        /// <summary>
        /// The item's key in the data store: its file ID, its folder's file ID and its name.
        /// </summary>
        internal ItemInfo GetItemInfo()
        {
            // The trailing separator is trimmed so that GetDirectoryName gives the parent rather
            // than the folder itself: C:\Sync\Docs\ gives C:\Sync.
            string parent = System.IO.Path.GetDirectoryName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            return new ItemInfo(GetFileSystemItemType(), GetFileId(), NativeFileHelper.GetFileId(parent), System.IO.Path.GetFileName(Path));
        }

        /// <summary>Compares the item with the remote storage: (exists, changed locally, error).</summary>
        internal virtual async Task<(bool, bool?, ErrorInfo)> GetSyncStateAsync()
        {
            // A placeholder that is not in sync counts as changed locally. A regular item, or one
            // that cannot be opened, is reported as not existing.
            if (TryGetInSync(Path, out bool? inSync, out ErrorInfo error))
                return (true, !inSync.Value, error);
            return (false, null, error);
        }

        /// <summary>Tells a placeholder from a regular item: (exists, is a placeholder, error).</summary>
        internal virtual async Task<(bool exists, bool? isPlaceholder, ErrorInfo error)> GetHydrationStateAsync()
        {
            // Only a placeholder yields in-sync info. Otherwise the item may still exist as a
            // regular file or folder.
            if (TryGetInSync(Path, out _, out ErrorInfo error))
                return (true, true, error);
            return (File.Exists(Path) || Directory.Exists(Path), false, error);
        }

        /// <summary>Applies remote metadata to the item; a folder does it through <see cref="ConvertToPlaceholderAsync"/>.</summary>
        internal virtual Task<OperationResult> ProcessOperationAsync(OperationSource source, IMetadata metadata, bool forceSync, bool allowOverwrite, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return ConvertToPlaceholderAsync(source, metadata, false, false, logger, cancellationToken);
        }

        /// <summary>Marks the item as the placeholder of remote metadata; a file does it through <see cref="ProcessOperationAsync"/>.</summary>
        internal virtual Task<OperationResult> ConvertToPlaceholderAsync(OperationSource source, IMetadata metadata, bool isSystemFile, bool isReadOnly, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return ProcessOperationAsync(source, metadata, false, true, logger, cancellationToken);
        }

        /// <summary>Deletes the item and its record.</summary>
        internal abstract Task<OperationResult> DeleteAsync(CancellationToken cancellationToken = default);

        /// <summary>Sets the in-sync state; throws on failure.</summary>
        public void SetInSync(bool inSync)
        {
            using (WindowsFileSystemItem item = WindowsFileSystemItem.Open(Path, FileAccessRights.WriteAttributes, FileMode.Open, ShareAll))
            {
                long usn = 0;
                CloudFilterApi.SetInSyncState(item.SafeHandle, inSync ? CloudFilterApi.InSyncState.InSync : CloudFilterApi.InSyncState.NotInSync, 0, ref usn).ThrowIfFailed(Path);
            }
        }

        /// <summary>Stores the remote storage ID in the item's identity; null clears it.</summary>
        public void SetRemoteStorageItemId(byte[] remoteStorageItemId)
        {
            FileSystemItemType itemType = GetFileSystemItemType();
            // Only a file carries a length in the record; a folder's is null.
            ulong? length = itemType == FileSystemItemType.File ? (ulong)new FileInfo(Path).Length : null;
            // The whole record is rebuilt, so the identity gets the new ID together with the
            // current length and name.
            byte[] record = new ItemRecord(itemType, remoteStorageItemId, null, DataStorage.IncludeProperties(), length, System.IO.Path.GetFileName(Path)).Serialize();
            using (WindowsFileSystemItem item = WindowsFileSystemItem.Open(Path, FileAccessRights.WriteAttributes, FileMode.Open, ShareAll))
            using (NativeBuffer buffer = new NativeBuffer(record))
            {
                long usn = 0;
                NativeMethods.UpdatePlaceholder(item.SafeHandle, IntPtr.Zero, (IntPtr)buffer, (uint)buffer.GetLength(), null, 0, CloudFilterApi.OpenFileFlags.None, ref usn, IntPtr.Zero).ThrowIfFailed(Path);
            }
        }

        public bool TryGetRemoteStorageItemId(out byte[] remoteStorageItemId) => TryGetRemoteStorageItemId(out remoteStorageItemId, out _);

        public bool TryGetRemoteStorageItemId(out byte[] remoteStorageItemId, out ErrorInfo error)
        {
            bool read = TryGetItemRecord(Path, false, out ItemRecord record, out error);
            // The record is null when the read fails, and so is the ID then.
            remoteStorageItemId = record?.RemoteId;
            return read;
        }

        internal bool TryGetIdentity(out byte[] identity, out ErrorInfo error) => TryGetIdentity(Path, out identity, out error);

        public bool TryGetInSync(out bool? inSync) => TryGetInSync(Path, out inSync, out _);

        /// <summary>Reads the in-sync state; false when the item is not a placeholder or cannot be opened.</summary>
        public static bool TryGetInSync(string path, out bool? inSync, out ErrorInfo error)
        {
            inSync = null;
            using (SafeFileHandle handle = WindowsFileSystemItem.TryGetFileOrFolder(path, FileAccessRights.None, FileMode.Open, ShareAll, out error))
            {
                // An invalid handle means the item could not be opened; error then holds the open
                // failure.
                if (handle.IsInvalid || !NativeMethods.TryGetInfo(handle, out CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO info, out error))
                    return false;
                inSync = info.InSyncState == (uint)CloudFilterApi.InSyncState.InSync;
                return true;
            }
        }

        /// <summary>Reads the identity blob of a placeholder.</summary>
        internal static bool TryGetIdentity(string path, out byte[] identity, out ErrorInfo error)
        {
            identity = null;
            using (SafeFileHandle handle = WindowsFileSystemItem.TryGetFileOrFolder(path, FileAccessRights.None, FileMode.Open, ShareAll, out error))
            {
                if (handle.IsInvalid)
                    return false;
                // The fixed part ends after the four bytes of FileIdentityLength, and the identity
                // bytes start right there.
                int fixedSize = Marshal.OffsetOf<CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO>(nameof(CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO.FileIdentityLength)).ToInt32() + sizeof(uint);
                // The buffer holds the fixed part plus two record blocks of identity.
                using (HeapBuffer buffer = new HeapBuffer((Contexts.SizeT)(fixedSize + ItemRecord.BlockSize * 2)))
                {
                    error = CloudFilterApi.GetPlaceholderInfo(handle, CloudFilterApi.PlaceholderInfoClass.Standard, (IntPtr)buffer, (uint)buffer.GetLength(), out uint returned);
                    if (error.IsFailure())
                        return false;
                    CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO info = buffer.Read<CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO>(0);
                    // The stored length sizes the copy. A zero length gives an empty array, which
                    // TryGetItemRecord rejects.
                    identity = new byte[info.FileIdentityLength];
                    Marshal.Copy((IntPtr)buffer + fixedSize, identity, 0, identity.Length);
                    return true;
                }
            }
        }

        /// <summary>Reads the item record kept in a placeholder's identity.</summary>
        internal static bool TryGetItemRecord(string path, bool options, out ItemRecord itemRecord, out ErrorInfo error)
        {
            itemRecord = null;
            if (!TryGetIdentity(path, out byte[] identity, out error))
                return false;
            // A placeholder with no identity bytes has no record; this is reported as a failure
            // with its own error code.
            if (identity.Length == 0)
            {
                error = (ErrorInfo)(Win32ErrorFactory)1168u;
                return false;
            }
            itemRecord = ItemRecord.Deserialize(identity, options);
            return true;
        }

        /// <summary>The remote storage ID kept for the sync root, or null.</summary>
        internal static byte[] CfConvertPlaceholderPathToRootId(string path)
        {
            return TryGetItemRecord(path, false, out ItemRecord record, out _) ? record.RemoteId : null;
        }

        /// <summary>True when the item is a link or other reparse point that is not a placeholder.</summary>
        internal static bool TryGetReparseTag(string path, out bool? reparseTagFound, out ErrorInfo error)
        {
            // A path that is not a directory is looked at as a file, so a missing path ends up
            // here too.
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            // Only a missing item with no link target is an error. Found means the item has a link
            // target.
            if (!info.Exists && info.LinkTarget == null)
            {
                reparseTagFound = null;
                error = (ErrorInfo)(Win32ErrorFactory)2u;
                return false;
            }
            reparseTagFound = info.LinkTarget != null;
            error = ErrorInfo.Success;
            return true;
        }

        /// <summary>Reads the error flag kept beside the item.</summary>
        internal static bool TryGetErrorStatus(string path, out bool errorStatus)
        {
            try
            {
                // File.Exists returns false instead of throwing on most failures, so false may
                // also mean the stream could not be checked.
                errorStatus = File.Exists(path + ErrorStatusStream);
                return true;
            }
            catch (IOException)
            {
                errorStatus = false;
                return false;
            }
        }

        /// <summary>Sets or clears the error flag kept beside the item.</summary>
        internal static bool TrySetErrorStatus(string path, bool errorStatus, out ErrorInfo error)
        {
            try
            {
                if (errorStatus)
                    File.WriteAllBytes(path + ErrorStatusStream, new byte[] { 1 });
                else
                    File.Delete(path + ErrorStatusStream);
                error = ErrorInfo.Success;
                return true;
            }
            catch (Exception ex)
            {
                // The exception's HResult becomes the error the caller sees.
                error = (ErrorInfo)ex.HResult;
                return false;
            }
        }

        /// <summary>CF_FS_METADATA from remote metadata.</summary>
        internal static CloudFilterApi.PlaceholderInfo CreatePlaceholderInfo(IMetadata metadata)
        {
            // Only the standard attribute bits of the remote metadata are kept; null attributes
            // count as none.
            PlaceholderAttributes attributes = (PlaceholderAttributes)(metadata.Attributes ?? 0) & PlaceholderAttributes.Standard;
            if (metadata is IFileMetadata)
                attributes |= attributes == 0 ? PlaceholderAttributes.Normal : 0;
            else
                attributes |= PlaceholderAttributes.Directory;
            return new CloudFilterApi.PlaceholderInfo
            {
                BasicInfo = new CloudFilterApi.FileBasicInfo
                {
                    CreationTime = metadata.CreationTime?.ToFileTime() ?? 0,
                    LastAccessTime = metadata.LastAccessTime?.ToFileTime() ?? 0,
                    LastWriteTime = metadata.LastWriteTime?.ToFileTime() ?? 0,
                    ChangeTime = metadata.ChangeTime?.ToFileTime() ?? 0,
                    FileAttributes = attributes,
                },
                FileSize = (metadata as IFileMetadata)?.Length ?? 0,
            };
        }

        /// <summary>
        /// CF_PLACEHOLDER_CREATE_INFO for a new child, created in sync, with its identity pinned
        /// until the caller frees the handle.
        /// </summary>
        internal static async Task<(CloudFilterApi.PlaceholderEntry, GCHandle, byte[])> ToPlaceholderCreateInfo(bool isDirectory, ulong parentFileId, IMetadata metadata)
        {
            // A file without a length gets 0; a folder gets null.
            ulong? length = metadata is IFileMetadata file ? (ulong?)(file.Length ?? 0) : null;
            byte[] identity = ItemRecord.CreateFromMetadata(metadata, isDirectory, length).Serialize();
            // Pinned so the address in FileIdentity stays valid while placeholders are created.
            // The array stays pinned until the caller frees the handle.
            GCHandle handle = GCHandle.Alloc(identity, GCHandleType.Pinned);
            CloudFilterApi.PlaceholderEntry entry = new CloudFilterApi.PlaceholderEntry
            {
                RelativeFileName = metadata.Name,
                FsMetadata = CreatePlaceholderInfo(metadata),
                FileIdentity = handle.AddrOfPinnedObject(),
                FileIdentityLength = (uint)identity.Length,
                Flags = PlaceholderCreateFlagMarkInSync,
            };
            return (entry, handle, identity);
        }

        private const uint PlaceholderCreateFlagMarkInSync = 0x2;

        /// <summary>
        /// The children the engine syncs: those that no filter of the engine skips.
        /// </summary>
        internal static async Task<IMetadata[]> PrepareChildrenAsync(EngineWindows engine, string folderPath, IMetadata[] children, OperationType operationType, CancellationToken cancellationToken)
        {
            var kept = new System.Collections.Generic.List<IMetadata>();
            foreach (IMetadata child in children)
            {
                // Cancellation is checked before each filter call, so a long list stops between
                // children.
                cancellationToken.ThrowIfCancellationRequested();
                FileSystemItemType itemType = child is IFileMetadata ? FileSystemItemType.File : FileSystemItemType.Folder;
                // FilterAsync returning true means the child is skipped.
                if (!await engine.FilterAsync(SyncDirection.Incoming, operationType, System.IO.Path.Combine(folderPath, child.Name), itemType, null, null))
                {
                    kept.Add(child);
                }
            }
            return kept.ToArray();
        }

        /// <summary>Throws the exception that fits a Win32 error.</summary>
        internal static void ProcessWin32Exception(Win32Exception e)
        {
            switch (e.NativeErrorCode)
            {
                case 2:
                case 3:
                    throw new FileNotFoundException(e.Message, e);
                case 5:
                    throw new UnauthorizedAccessException(e.Message, e);
                default:
                    // Capture rethrows the original exception with its stack trace; the break is
                    // never reached.
                    ExceptionDispatchInfo.Capture(e).Throw();
                    break;
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        private const int SHCNE_UPDATEITEM = 0x2000;
        private const uint SHCNF_PATHW = 0x5;

        /// <summary>Tells the file browser that the item changed, so it redraws it.</summary>
        internal static void UpdateUI(string path)
        {
            // SHCNF_PATHW makes item1 a wide-char path, which matches CharSet.Unicode on the
            // import.
            SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, path, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Placeholders of an engine's sync root.
    /// </summary>
    public class Placeholders
    {
        private readonly EngineWindows engine;
        private readonly DataStorageBase dataStorage;
        private readonly string path;

        internal Placeholders(EngineWindows engine, DataStorageBase dataStorage, string path)
        {
            this.engine = engine;
            this.dataStorage = dataStorage;
            this.path = path;
        }

        /// <summary>The sync root folder.</summary>
        public PlaceholderFolder GetRootItem() => GetFolder(path);

        /// <summary>
        /// Each call returns a new object; nothing is cached and the path is not checked.
        /// </summary>
        public PlaceholderFile GetFile(string path) => new PlaceholderFile(engine, path, dataStorage);

        public PlaceholderFolder GetFolder(string path) => new PlaceholderFolder(engine, path, dataStorage);

        /// <summary>The file or folder at <paramref name="path"/>.</summary>
        public PlaceholderItem FsItem(string path, FileSystemItemType itemType) => itemType == FileSystemItemType.File ? GetFile(path) : GetFolder(path);
    }
}
