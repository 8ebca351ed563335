using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents a folder in the user file system.
    /// </summary>
    public interface IFolder : IFileSystemItem
    {
        /// <summary>   
        /// Notifies when a new file is created in a folder.
        /// </summary>
        /// <param name="fileMetadata">Metadata of the file to create.</param>
        /// <param name="content">File stream to read contents from or null if no content in the new file.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<IFileMetadata> CreateFileAsync(IFileMetadata fileMetadata, Stream content = null, 
            IOperationContext operationContext = null, IInSyncResultContext inSyncResultContext = null, 
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Notifies when a new folder is created.
        /// </summary>
        /// <param name="folderMetadata">Metadata of the folder to create.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<IFolderMetadata> CreateFolderAsync(IFolderMetadata folderMetadata, 
            IOperationContext operationContext, IInSyncResultContext inSyncResultContext, 
            CancellationToken cancellationToken = default);

        /// <summary>   
        /// Updates folder data in the user file system.
        /// </summary>
        /// <param name="metadata">Updated remote storage folder metadata.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<IFolderMetadata> WriteAsync(IFolderMetadata metadata, IOperationContext operationContext, 
            IInSyncResultContext inSyncResultContext, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called when the contents of a folder need to be retrieved.
        /// </summary>
        /// <param name="pattern">Search pattern to filter folder items by. Can be null.</param>
        /// <param name="operationContext">Contains information about the process that is performing the operation.</param>
        /// <param name="resultContext">Provides access to optional methods to inform the platform the outcome of the operation.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task GetChildrenAsync(string pattern, IOperationContext operationContext, IFolderListingResultContext resultContext,
            CancellationToken cancellationToken);
    }
}
