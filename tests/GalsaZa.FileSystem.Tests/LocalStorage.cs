using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Synchronization;
using GalsaZa.FileSystem.Windows;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// An application of the library for the tests: an engine whose remote storage is a local folder.
    /// A remote storage ID is the UTF-8 path of the remote item; an empty ID names the remote root.
    /// </summary>
    internal class LocalEngine : EngineWindows
    {
        /// <summary>
        /// Folder that plays the remote storage. Null or empty IDs resolve to it.
        /// </summary>
        internal readonly string RemoteRoot;

        private readonly List<string> calls = new List<string>();

        private readonly List<EngineErrorEventArgs> errors = new List<EngineErrorEventArgs>();

        /// <summary>A copy of the remote storage calls so far; the engine's threads add under its lock.</summary>
        internal List<string> Calls { get { lock (calls) return new List<string>(calls); } }

        /// <summary>A copy of the errors so far; the engine's threads add under its lock.</summary>
        internal List<EngineErrorEventArgs> Errors { get { lock (errors) return new List<EngineErrorEventArgs>(errors); } }

        internal LocalEngine(string license, string path, string remoteRoot) : base(license, path)
        {
            RemoteRoot = remoteRoot;
            // The engine may raise Error on any of its threads, so each error is added under the
            // list's lock.
            Error += (sender, e) => { lock (errors) errors.Add(e); };
        }

        /// <summary>Whether the user is signed in to the remote storage.</summary>
        internal bool Authenticated = true;

        /// <summary>Filters the engine asks before it syncs an item.</summary>
        internal readonly List<IFileSystemFilter> Filters = new List<IFileSystemFilter>();

        /// <summary>
        /// Example: the path "ab" gives the ID { 0x61, 0x62 }. Decoding with UTF-8 gives the path
        /// back.
        /// </summary>
        internal static byte[] Id(string remotePath) => Encoding.UTF8.GetBytes(remotePath);

        /// <summary>
        /// Setting Authenticated to false makes this check and the sign-in attempt below both
        /// report failure.
        /// </summary>
        public override async Task<bool> IsAuthenticatedAsync(IItemsChange itemsChange, CancellationToken cancellationToken) => Authenticated;

        public override async Task<bool> AuthenticateAsync(IItemsChange itemsChange, CancellationToken cancellationToken) => Authenticated;

        /// <summary>
        /// Returns true as soon as one filter does; later filters are not asked. With no filters it
        /// returns false.
        /// </summary>
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext operationContext)
        {
            foreach (IFileSystemFilter filter in Filters)
            {
                if (await filter.FilterAsync(direction, operationType, path, itemType, newPath, operationContext))
                    return true;
            }
            return false;
        }

        public override async Task<IFileSystemItem> GetFileSystemItemAsync(byte[] remoteStorageItemId, FileSystemItemType itemType, IContext context, ILogger logger = null)
        {
            // The item type comes from the caller and is not checked against what is on disk at
            // that path.
            string path = remoteStorageItemId == null || remoteStorageItemId.Length == 0 ? RemoteRoot : Encoding.UTF8.GetString(remoteStorageItemId);
            return itemType == FileSystemItemType.File ? new LocalFile(this, path) : new LocalFolder(this, path);
        }

        internal void Log(string call)
        {
            lock (calls) calls.Add(call);
        }

        /// <summary>
        /// Both pointers are passed as zero.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CfRegisterSyncRoot(string syncRootPath, IntPtr registration, IntPtr policies, uint registerFlags);

        /// <summary>Registers a folder as a sync root, as the application's installer does.</summary>
        internal static void Register(string path) => Marshal.ThrowExceptionForHR(CfRegisterSyncRoot(path, IntPtr.Zero, IntPtr.Zero, 0));
    }

    /// <summary>
    /// The user's side, played by the stand-in host: what a person does in the file browser.
    /// </summary>
    internal static class User
    {
        /// <summary>
        /// The tests treat a return of 0 from these calls as success.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubListFolder(string folderPath);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubReadFile(string filePath, long offset, byte[] buffer, uint length, out uint read);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubOpenFile(string filePath);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubCloseFile(string filePath, bool deleted);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubValidateData(string filePath, long offset, long length);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubDeleteItem(string itemPath);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int StubRenameItem(string sourcePath, string targetPath);
    }

    internal abstract class LocalItem : IFileSystemItem
    {
        protected readonly LocalEngine engine;
        internal readonly string RemotePath;

        protected LocalItem(LocalEngine engine, string remotePath)
        {
            this.engine = engine;
            RemotePath = remotePath;
        }

        /// <summary>
        /// The folder check comes first, so only a path that is not a folder is read as a file. A
        /// path that is neither makes FileInfo.Length throw, so callers check existence first.
        /// </summary>
        internal static IMetadata Metadata(string remotePath)
        {
            FileSystemInfo info = Directory.Exists(remotePath) ? new DirectoryInfo(remotePath) : new FileInfo(remotePath);
            // The ETag changes when either the write time or the length does. Example: ticks 100
            // and 5 bytes give "100:5".
            FileSystemItemMetadata metadata = info is FileInfo file ? new FileMetadata { Length = file.Length, ContentETag = file.LastWriteTimeUtc.Ticks + ":" + file.Length } : new FolderMetadata();
            metadata.Name = info.Name;
            metadata.RemoteStorageItemId = LocalEngine.Id(remotePath);
            // Only ReadOnly and Directory are passed on; other local attributes are never reported
            // to the engine.
            metadata.Attributes = info.Attributes & (FileAttributes.ReadOnly | FileAttributes.Directory);
            metadata.CreationTime = info.CreationTimeUtc;
            metadata.LastWriteTime = info.LastWriteTimeUtc;
            metadata.LastAccessTime = info.LastAccessTimeUtc;
            // FileSystemInfo has no change time, so the last write time is used for it.
            metadata.ChangeTime = info.LastWriteTimeUtc;
            return metadata;
        }

        public async Task MoveToAsync(string targetUserFileSystemPath, byte[] targetFolderRemoteStorageItemId, IOperationContext operationContext, IConfirmationResultContext resultContext, CancellationToken cancellationToken = default)
        {
            engine.Log("MoveTo " + Path.GetFileName(targetUserFileSystemPath));
            // A null target folder ID means the item's own parent, so the move is a rename in
            // place. The new name comes from the target path.
            string target = Path.Combine(Encoding.UTF8.GetString(targetFolderRemoteStorageItemId ?? LocalEngine.Id(Path.GetDirectoryName(RemotePath))), Path.GetFileName(targetUserFileSystemPath));
            if (Directory.Exists(RemotePath))
                Directory.Move(RemotePath, target);
            else
                File.Move(RemotePath, target);
        }

        public async Task DeleteAsync(IOperationContext operationContext, IConfirmationResultContext resultContext, CancellationToken cancellationToken = default)
        {
            engine.Log("Delete " + Path.GetFileName(RemotePath));
            // A folder is deleted with all its contents.
            if (Directory.Exists(RemotePath))
                Directory.Delete(RemotePath, true);
            else
                File.Delete(RemotePath);
        }

        /// <summary>
        /// Example: size 96 for a.txt gives the UTF-8 bytes of "96:a.txt".
        /// </summary>
        public async Task<byte[]> GetThumbnailAsync(uint size, IOperationContext operationContext) => Encoding.UTF8.GetBytes(size + ":" + Path.GetFileName(RemotePath));

        public async Task<IEnumerable<FileSystemItemPropertyData>> GetPropertiesAsync(IOperationContext operationContext) => new FileSystemItemPropertyData[0];

        public async Task<IMetadata> GetMetadataAsync(IOperationContext operationContext, IResultContextBase resultContext, CancellationToken cancellationToken = default)
        {
            // A missing remote item gives null metadata instead of throwing.
            return File.Exists(RemotePath) || Directory.Exists(RemotePath) ? Metadata(RemotePath) : null;
        }
    }

    internal class LocalFile : LocalItem, IFileWindows
    {
        internal LocalFile(LocalEngine engine, string remotePath) : base(engine, remotePath)
        {
        }

        public async Task<IFileMetadata> ReadAsync(Stream output, long offset, long length, IFileMetadata metadata, ITransferDataOperationContext operationContext, ITransferDataResultContext resultContext, CancellationToken cancellationToken)
        {
            engine.Log("Read " + Path.GetFileName(RemotePath));
            using (FileStream input = File.OpenRead(RemotePath))
            {
                // One read may return fewer bytes than asked, for example at the end of the file.
                // Only the bytes actually read are written out.
                input.Position = offset;
                byte[] buffer = new byte[length];
                int read = await input.ReadAsync(buffer, 0, (int)length, cancellationToken);
                await output.WriteAsync(buffer, 0, read, cancellationToken);
            }
            // The metadata passed in is returned unchanged.
            return metadata;
        }

        public async Task ValidateDataAsync(long offset, long length, IValidateDataOperationContext operationContext, IValidateDataResultContext resultContext)
        {
            engine.Log("Validate " + Path.GetFileName(RemotePath));
            // A range is valid only if it ends within the current remote length. On a 5-byte file,
            // offset 0 with length 5 is valid and length 6 is not.
            resultContext.ReturnValidationResult(offset, length, offset + length <= new FileInfo(RemotePath).Length);
        }

        public async Task OpenCompletionAsync(IOperationContext operationContext, IResultContext resultContext, CancellationToken cancellationToken) => engine.Log("Open " + Path.GetFileName(RemotePath));

        public async Task CloseCompletionAsync(IOperationContext operationContext, IResultContext resultContext, CancellationToken cancellationToken) => engine.Log("Close " + Path.GetFileName(RemotePath));

        public async Task<IFileMetadata> WriteAsync(IFileMetadata metadata, Stream content = null, IOperationContext operationContext = null, IInSyncResultContext inSyncResultContext = null, CancellationToken cancellationToken = default)
        {
            engine.Log("Write " + Path.GetFileName(RemotePath));
            // Null content means a metadata-only change; the remote bytes stay as they are.
            // File.Create truncates, so new content fully replaces the old.
            if (content != null)
            {
                using (FileStream output = File.Create(RemotePath))
                    await content.CopyToAsync(output, cancellationToken);
            }
            return (IFileMetadata)Metadata(RemotePath);
        }
    }

    internal class LocalFolder : LocalItem, IFolder, ISynchronizationCollection
    {
        internal LocalFolder(LocalEngine engine, string remotePath) : base(engine, remotePath)
        {
        }

        public async Task<IFileMetadata> CreateFileAsync(IFileMetadata fileMetadata, Stream content = null, IOperationContext operationContext = null, IInSyncResultContext inSyncResultContext = null, CancellationToken cancellationToken = default)
        {
            engine.Log("CreateFile " + fileMetadata.Name);
            string path = Path.Combine(RemotePath, fileMetadata.Name);
            // The file is created even without content, as an empty file, and an existing file of
            // that name is truncated.
            using (FileStream output = File.Create(path))
            {
                if (content != null)
                    await content.CopyToAsync(output, cancellationToken);
            }
            return (IFileMetadata)Metadata(path);
        }

        public async Task<IFolderMetadata> CreateFolderAsync(IFolderMetadata folderMetadata, IOperationContext operationContext, IInSyncResultContext inSyncResultContext, CancellationToken cancellationToken = default)
        {
            engine.Log("CreateFolder " + folderMetadata.Name);
            string path = Path.Combine(RemotePath, folderMetadata.Name);
            // An existing folder of that name is kept as it is.
            Directory.CreateDirectory(path);
            return (IFolderMetadata)Metadata(path);
        }

        public async Task<IFolderMetadata> WriteAsync(IFolderMetadata metadata, IOperationContext operationContext, IInSyncResultContext inSyncResultContext, CancellationToken cancellationToken = default)
        {
            engine.Log("WriteFolder " + Path.GetFileName(RemotePath));
            return (IFolderMetadata)Metadata(RemotePath);
        }

        /// <summary>The token names the state of the remote tree: its items and their write times.</summary>
        public async Task<IChanges> GetChangesAsync(string syncToken, bool deep, long? limit, CancellationToken cancellationToken)
        {
            // The token is a hash of every item's full path and write time, sorted so that
            // enumeration order does not change it. Content changes that leave the write time
            // alone go unseen. String hashes differ between processes, so a token is only
            // comparable within one run.
            IEnumerable<FileSystemInfo> items = new DirectoryInfo(RemotePath).EnumerateFileSystemInfos("*", deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            return new Changes(string.Join("|", items.Select(item => item.FullName + "@" + item.LastWriteTimeUtc.Ticks).OrderBy(x => x)).GetHashCode().ToString());
        }

        private class Changes : IChanges
        {
            public string NewSyncToken { get; }

            public Changes(string newSyncToken) => NewSyncToken = newSyncToken;
        }

        public async Task GetChildrenAsync(string pattern, IOperationContext operationContext, IFolderListingResultContext resultContext, CancellationToken cancellationToken)
        {
            engine.Log("GetChildren " + Path.GetFileName(RemotePath));
            // Sorted by full path so each listing comes in the same order. All children go back in
            // one call, with the total set to their count.
            IMetadata[] children = Directory.EnumerateFileSystemEntries(RemotePath, pattern).OrderBy(x => x).Select(Metadata).ToArray();
            await resultContext.ReturnChildrenAsync(children, children.Length, true, cancellationToken);
        }
    }
}
