namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents the system context in which the file operation was invoked.
	/// </summary>
    public interface IOperationContext
    {
        /// <summary>
        /// Gets the information about the process that initiated I/O operation. 
        /// </summary>
        IProcessInfo ProcessInfo { get; }

        /// <summary>
        /// Priority level of the I/O operation.
        /// </summary>
        byte PriorityHint { get; }

        /// <summary>
        /// Returns remote storage item ID.
        /// </summary>
        byte[] RemoteStorageItemId { get; }

        /// <summary>
        /// Container for custom application-specific data associated with this operation.
        /// </summary>
        ICustomData Properties { get; }

        /// <summary>
        /// Represents the filter intercepting I/O operations on the file system and the remote storage.
        /// </summary>
        /// <value>The process filter.</value>
        IFileSystemFilter Filter { get; set; }
    }
}
