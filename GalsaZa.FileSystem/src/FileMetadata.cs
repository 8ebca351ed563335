using System;
using System.IO;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Basic properties of a file or folder.
    /// </summary>
    public abstract class FileSystemItemMetadata : IMetadata
    {
        /// <inheritdoc />
        public byte[] RemoteStorageItemId { get; set; }

        /// <inheritdoc />
        public byte[] RemoteStorageParentItemId { get; set; }

        /// <inheritdoc />
        public string Name { get; set; }

        /// <inheritdoc />
        public FileAttributes? Attributes { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? CreationTime { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? LastWriteTime { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? LastAccessTime { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? ChangeTime { get; set; }

        /// <inheritdoc />
        public string MetadataETag { get; set; }

        /// <inheritdoc />
        public IPropertiesDictionary Properties { get; set; }
    }

    /// <summary>
    /// Metadata of a file.
    /// </summary>
    public class FileMetadata : FileSystemItemMetadata, IFileMetadata
    {
        /// <inheritdoc />
        public long? Length { get; set; }

        /// <inheritdoc />
        public string ContentETag { get; set; }
    }

    /// <summary>
    /// Metadata of a folder.
    /// </summary>
    public class FolderMetadata : FileSystemItemMetadata, IFolderMetadata
    {
    }
}
