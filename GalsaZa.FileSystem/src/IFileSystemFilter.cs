using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents a file system filter that handles file and folder operations on the file system and the remote storage.
    /// </summary>
    public interface IFileSystemFilter
    {
        /// <summary>
        /// Called per operation with both paths. newPath carries the target, and itemType tells
        /// files from folders.
        /// </summary>
        Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, 
            IOperationContext operationContext);
    }
}
