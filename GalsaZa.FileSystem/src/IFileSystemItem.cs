using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary> 
    /// Represents basic properties and actions for a file or a folder.
    /// </summary>
    public interface IFileSystemItem
    {
        /// <summary>
        /// Moves or renames a file or a folder in the user file system and in the remote storage.
        /// </summary>
        /// <param name="targetUserFileSystemPath">New file or folder path to indicate.</param>
        /// <param name="targetFolderRemoteStorageItemId">New folder remote storage item Id.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task MoveToAsync(string targetUserFileSystemPath, byte[] targetFolderRemoteStorageItemId, 
            IOperationContext operationContext, IConfirmationResultContext resultContext, 
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes a file or folder from the user file system and from the remote storage.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task DeleteAsync(
            IOperationContext operationContext, IConfirmationResultContext resultContext, 
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns file thumbnail image as a byte array for the file with the specified size.
        /// </summary>
        /// <param name="size">Desired thumbnail size.</param>
        Task<byte[]> GetThumbnailAsync(uint size, IOperationContext operationContext);

        /// <summary>
        /// Returns a collection of custom properties for a file or folder.
        /// </summary>
        Task<IEnumerable<FileSystemItemPropertyData>> GetPropertiesAsync(IOperationContext operationContext);

        /// <summary> Returns filesystem item metadata used to create placeholder.</summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<IMetadata> GetMetadataAsync(IOperationContext operationContext, IResultContextBase resultContext, 
            System.Threading.CancellationToken cancellationToken = default);
    }
}
