namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Extensions methods for folder and file (<see cref="IFileSystemItemMetadata"/>, <see cref="IFileSystemItem"/>) properties.
    /// </summary>
    public static class CustomDataExtensions
    {
        /// <summary>
        /// Gets ETag for the content of the file.
        /// </summary>
        /// <remarks>
        /// May be used for example to get file content from remote server using ETag as a file version.
        /// </remarks>
        /// <param name="properties">File or folder metadata.</param>
        /// <returns>ETag value or <c>null</c> if ETag was never set.</returns>
        public static string? GetContentETag(this ICustomData properties)
        {
            // The bool result is dropped; a null return covers both never set and stored with
            // another type.
            properties.TryGetContentETag(out string? eTag);
            return eTag;
        }

        /// <summary>
        /// Gets ETag for the content of the file.
        /// </summary>
        /// <remarks>
        /// May be used for example to get file content from remote server using ETag as a file version.
        /// </remarks>
        /// <param name="properties">File or folder metadata.</param>
        /// <param name="eTag">ETag value or <c>null</c> if ETag was never set.</param>
        /// <returns><c>false</c> if ETag was never set.</returns>
        public static bool TryGetContentETag(this ICustomData properties, out string? eTag)
        {
            // A missing entry and an entry that holds a non-string value both report false with a
            // null tag.
            if (properties.TryGetPrivateValue(CustomPropertyNames.ContentETag, out IDataItem? dataItem))
            {
                // TryGetValue decides the result here, so a stored entry of another type still
                // yields false.
                return dataItem.TryGetValue(out eTag);
            }
            else
            {
                eTag = null;
                return false;
            }
        }

        /// <summary>
        /// Sets ETag for the content of the file system item (file or folder).
        /// </summary>
        /// <remarks>
        /// May be used for example to get file content from remote server using ETag as a file version.
        /// </remarks>
        /// <param name="properties">File or folder metadata.</param>
        /// <param name="eTag">ETag value.</param>
        internal static void SetContentETag(this ICustomData properties, string? eTag)
        {
            // Passing null still stores an entry under the key rather than removing it.
            properties.AddOrUpdatePrivate(CustomPropertyNames.ContentETag, eTag);
        }


        /// <summary>
        /// Gets ETag for the local (not uploaded yet) metadata of the file.
        /// </summary>
        /// <param name="properties">File or folder metadata.</param>
        /// <returns>ETag value or <c>null</c> if not set.</returns>
        public static string? GetMetadataETag(this ICustomData properties)
        {
            properties.TryGetMetadataETag(out string? eTag);
            return eTag;
        }

        /// <summary>
        /// Gets ETag for the local (not uploaded yet) metadata of the file.
        /// </summary>
        /// <param name="properties">File or folder metadata.</param>
        /// <param name="eTag">ETag value or <c>null</c> if not set.</param>
        /// <returns><c>false</c> if ETag was never set.</returns>
        public static bool TryGetMetadataETag(this ICustomData properties, out string? eTag)
        {
            // Kept under a separate key from the content tag, so metadata and content versions are
            // tracked independently.
            if (properties.TryGetPrivateValue(CustomPropertyNames.MetadataETag, out IDataItem? dataItem))
            {
                return dataItem.TryGetValue(out eTag);
            }
            else
            {
                eTag = null;
                return false;
            }
        }

        /// <summary>
        /// Sets ETag for the metadata of the file system item (file or folder).
        /// </summary>
        /// <param name="properties">File or folder metadata.</param>
        /// <param name="eTag">ETag value.</param>
        internal static void SetMetadataETag(this ICustomData properties, string? eTag)
        {
            // Overwrites any earlier metadata tag; only the latest value is kept.
            properties.AddOrUpdatePrivate(CustomPropertyNames.MetadataETag, eTag);
        }
    }
}
