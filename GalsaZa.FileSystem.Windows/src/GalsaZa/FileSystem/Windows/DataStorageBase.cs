using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using PlaceholderStorage;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// The engine's store on disk, beside the sync root: a record for each item known to be in the
    /// remote storage, kept under its folder's file ID and its name, and a record for each folder.
    /// It outlives the engine, so a restarted engine finds what it knew.
    /// </summary>
    internal abstract class DataStorageBase : IDisposable
    {
        private const int SchemaVersion = 1;

        protected readonly string dataPath;
        protected readonly ILogger logger;
        private readonly bool isOnClient;

        protected DataStorageBase(string syncRootPath, bool isOnClient, ILogger logger)
        {
            string root = syncRootPath.TrimEnd(Path.DirectorySeparatorChar);
            dataPath = Path.Combine(Path.GetDirectoryName(root), "." + Path.GetFileName(root) + ".data");
            this.isOnClient = isOnClient;
            this.logger = logger;
        }

        /// <summary>Folder that holds the store.</summary>
        public string GetOfflineSchemaRootFolderPath() => dataPath;

        private string ItemsPath => Path.Combine(dataPath, "items");

        private string FoldersPath => Path.Combine(dataPath, "folders");

        private string ItemPath(ulong parentId, string name) => Path.Combine(ItemsPath, parentId.ToString(), name);

        private string FolderPath(ulong fileId) => Path.Combine(FoldersPath, fileId.ToString());

        /// <summary>Creates the store's folders and its version mark if they are missing.</summary>
        public async Task GetOrCreateOfflineSchemaAsync(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(ItemsPath);
            Directory.CreateDirectory(FoldersPath);
            string versionPath = Path.Combine(dataPath, "schema");
            if (!File.Exists(versionPath))
                await File.WriteAllTextAsync(versionPath, SchemaVersion.ToString(), cancellationToken);
        }

        /// <summary>Whether item records are made and read as records of items on this client.</summary>
        public bool IncludeProperties() => isOnClient;

        public bool IsDirectoryMode() => isOnClient;

        public bool GetConnection() => isOnClient;

        public bool GetOptions() => isOnClient;

        public bool GetSerializationFlag() => isOnClient;

        public ICustomData CreateCustomData(PlaceholderItem placeholder) => new PlaceholderDataDictionary((CacheFolderProvider)this, placeholder, logger);

        /// <summary>True when a record of the item named <paramref name="name"/> in folder <paramref name="parentId"/> exists.</summary>
        public bool Contains(ulong parentId, string name) => File.Exists(ItemPath(parentId, name));

        /// <summary>
        /// Writes the record of the item that <paramref name="itemInfo"/> names: its file ID, folder ID and name.
        /// <paramref name="mode"/> says whether an existing record is replaced.
        /// </summary>
        public async Task SaveAsync(ItemInfo itemInfo, byte[] fileIdentity, FileMode mode, CancellationToken cancellationToken)
        {
            string path = ItemPath(itemInfo.Size, itemInfo.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (MemoryStream info = new MemoryStream())
            {
                itemInfo.WriteTo(info);
                byte[] infoBytes = info.ToArray();
                using (FileStream stream = new FileStream(path, mode, FileAccess.Write, FileShare.Read))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    stream.SetLength(0);
                    writer.Write(infoBytes.Length);
                    writer.Write(infoBytes);
                    writer.Write(fileIdentity ?? Array.Empty<byte>());
                }
            }
            if (itemInfo.ItemType == FileSystemItemType.Folder)
                await SaveFolderRecordAsync(itemInfo.Timestamp, fileIdentity, cancellationToken);
        }

        public Task SaveItemRecordAsync(ItemInfo itemInfo, byte[] itemRecord, CancellationToken cancellationToken = default) => SaveAsync(itemInfo, itemRecord, FileMode.Create, cancellationToken);

        /// <summary>Writes the records of a folder's children, in the order of <paramref name="children"/>.</summary>
        public async Task SaveChildrenAsync(string folderPath, ulong folderId, byte[] remoteStorageItemId, IMetadata[] children, byte[][] childrenIdentities)
        {
            for (int i = 0; i < children.Length; i++)
            {
                string childPath = Path.Combine(folderPath, children[i].Name);
                FileSystemItemType itemType = children[i] is IFileMetadata ? FileSystemItemType.File : FileSystemItemType.Folder;
                ulong fileId = NativeFileHelper.TryGetFileId(childPath, out ulong? id) ? id.Value : 0;
                await SaveAsync(new ItemInfo(itemType, fileId, folderId, children[i].Name), childrenIdentities[i], FileMode.Create, default);
            }
        }

        /// <summary>Removes the record of an item.</summary>
        public async Task DeleteItemAsync(ulong parentId, string name, CancellationToken cancellationToken)
        {
            File.Delete(ItemPath(parentId, name));
        }

        /// <summary>Removes the record of a folder and the records of its children.</summary>
        public async Task DeleteItemRecordAsync(ulong fileId, CancellationToken cancellationToken)
        {
            File.Delete(FolderPath(fileId));
            string children = Path.Combine(ItemsPath, fileId.ToString());
            if (Directory.Exists(children))
                Directory.Delete(children, true);
        }

        /// <summary>True for a folder that has no record, that is, one the remote storage does not know.</summary>
        public bool IsRegularFolder(ulong fileId) => !File.Exists(FolderPath(fileId));

        /// <summary>Writes a folder's own record.</summary>
        protected Task SaveFolderRecordAsync(ulong fileId, byte[] record, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(FoldersPath);
            return File.WriteAllBytesAsync(FolderPath(fileId), record ?? Array.Empty<byte>(), cancellationToken);
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// The engine's store with its cache folder for shadow downloads and the custom data of items.
    /// </summary>
    internal class CacheFolderProvider : DataStorageBase
    {
        public CacheFolderProvider(string path, bool isOnClient, int pollingInterval, ILogger logger) : base(path, isOnClient, logger)
        {
        }

        /// <summary>Folder for content downloaded outside the placeholders.</summary>
        public string GetCacheFolderPath()
        {
            string path = Path.Combine(dataPath, "cache");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Where a folder's custom data is kept.</summary>
        public string GetCustomDataPath(ulong id) => Path.Combine(dataPath, "data", id.ToString());

        /// <summary>Where a file's custom data is kept: under its own file ID alone, so a rename keeps it.</summary>
        public string GetCustomDataPath(ulong id, string name) => GetCustomDataPath(id);

        /// <summary>Writes a folder's record and the records of the children just created in it.</summary>
        public async Task<OperationResult> UpdateFolderAsync(string path, ulong fileId, byte[] fileData, IMetadata[] children, byte[][] identities, CancellationToken cancellationToken)
        {
            OperationResult result = new OperationResult(OperationStatus.Success);
            try
            {
                await SaveFolderRecordAsync(fileId, fileData, cancellationToken);
                await SaveChildrenAsync(path, fileId, null, children, identities);
                result.SetSucess(children.Length);
            }
            catch (Exception ex)
            {
                result.SetException(ex);
            }
            return result;
        }
    }
}
