using System;
using System.IO;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Contains basic properties of a file or folder. Base interface for IFileMetadata and IFolderMetadata.
    /// </summary>
    public interface IMetadata
    {
        /// <summary>
        /// Opaque byte ID. Compare IDs by content, because C# arrays use reference equality, so two
        /// equal IDs from different reads are not ==.
        /// </summary>
        byte[] RemoteStorageItemId { get; set; }

        /// <summary>
        /// Same byte form as RemoteStorageItemId. Compare it by content for the same reason, never
        /// by reference.
        /// </summary>
        byte[] RemoteStorageParentItemId { get; set; }

        /// <summary>
        /// Gets or sets file name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Item file attributes, such as read-only, hidden, etc.
        /// </summary>
        FileAttributes? Attributes { get; set; }

        /// <summary>
        /// File creation time.
        /// </summary>
        DateTimeOffset? CreationTime { get; set; }

        /// <summary>
        /// File last write time.
        /// </summary>
        DateTimeOffset? LastWriteTime { get; set; }

        /// <summary>
        /// File last access time.
        /// </summary>
        DateTimeOffset? LastAccessTime { get; set; }

        /// <summary>
        /// File change time.
        /// </summary>
        DateTimeOffset? ChangeTime { get; set; }

        /// <summary>
        /// Metadata ETag used to track changes on synchronization.
        /// </summary>
        string MetadataETag { get; set; }

        /// <summary>
        /// Represents additional item properties associated with the item.
        /// </summary>
        IPropertiesDictionary Properties { get; }
    }
}
