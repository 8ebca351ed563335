namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Item that takes part in a change notification.
    /// </summary>
    public class ChangeEventItem
    {
        /// <summary>Remote storage ID of the item.</summary>
        public byte[] RemoteStorageItemId { get; }

        /// <summary>Path of the item in the user file system.</summary>
        public string Path { get; }

        /// <summary>Item type, if known.</summary>
        public FileSystemItemType? ItemType { get; }

        /// <summary>Item metadata.</summary>
        public IMetadata Metadata { get; }

        /// <summary>Target path for move and rename operations.</summary>
        public string NewPath { get; }

        /// <summary>Custom data of the item.</summary>
        public ICustomData Properties { get; }

        public ChangeEventItem(byte[] remoteStorageItemId, string path, FileSystemItemType? itemType, IMetadata metadata, string newPath, ICustomData properties)
        {
            RemoteStorageItemId = remoteStorageItemId;
            Path = path;
            ItemType = itemType;
            Metadata = metadata;
            NewPath = newPath;
            Properties = properties;
        }
    }
}
