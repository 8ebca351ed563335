using System;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents additional properties associated with the file system item. 
    /// </summary>
    public interface IFileMetadata : IMetadata
    {
        /// <summary>
        /// File length in bytes.
        /// </summary>
        long? Length { get; set; }

        /// <summary>
        /// File content ETag used to track changes on synchronization.
        /// </summary>
        String ContentETag { get; set; }
    }
}
