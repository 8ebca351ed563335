using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents a file in the user file system.
    /// </summary>
    public interface IFile : IFileSystemItem
    {

        /// <summary>
        /// Requests file content. Called when a user opens a placeholder file that doesn't have content.
        /// </summary>
        /// <param name="output">Destination stream to write file content to.</param>
        /// <param name="offset">The byte offset in the file at which to begin reading content.</param>
        /// <param name="length">The number of bytes of content to read.</param>
        /// <param name="metadata">File metadata.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<IFileMetadata> ReadAsync(Stream output, long offset, long length, IFileMetadata metadata, ITransferDataOperationContext operationContext, ITransferDataResultContext resultContext, CancellationToken cancellationToken);


        /// <summary>
        /// Called when a new file content is available locally and needs to be saved to the remote storage.
        /// </summary>
        /// <param name="metadata">File metadata.</param>
        /// <param name="content">Stream to read updated file content from.
        /// Can be null when content is not changed.</param>
        /// <param name="operationContext">Contains information about the process that is performing the operation.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<IFileMetadata> WriteAsync(IFileMetadata metadata, Stream content = null, 
            IOperationContext operationContext = null, IInSyncResultContext inSyncResultContext = null, 
            CancellationToken cancellationToken = default);
    }
}
