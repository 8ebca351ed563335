namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Synchronization direction.
    /// </summary>
    public enum SyncDirection
    {
        /// <summary>
        /// From the user file system to the remote storage.
        /// </summary>
        Outgoing = 0,

        /// <summary>
        /// From the remote storage to the user file system.
        /// </summary>
        Incoming = 1,

        /// <summary>
        /// Changes that stay in the user file system.
        /// </summary>
        Local = 2,

        /// <summary>
        /// Content upload, the same direction as <see cref="Outgoing"/>.
        /// </summary>
        Upload = Outgoing,

        /// <summary>
        /// Content download, the same direction as <see cref="Incoming"/>.
        /// </summary>
        Download = Incoming,
    }
}
