namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Source of an operation.
    /// </summary>
    public enum OperationSource
    {
        /// <summary>Source is not known.</summary>
        Unknown = 0,

        /// <summary>Operation is requested by the platform on behalf of a client application.</summary>
        Client = 1,

        /// <summary>Operation comes from the remote storage.</summary>
        Server = 2,

        /// <summary>Operation is found by the file system monitor.</summary>
        Filesystem = 3,

        /// <summary>Operation is started by the user.</summary>
        User = 4,
    }
}
