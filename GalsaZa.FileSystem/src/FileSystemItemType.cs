namespace GalsaZa.FileSystem
{
    /// <summary>
    /// File system item type.
    /// </summary>
    public enum FileSystemItemType
    {
        /// <summary>
        /// Item is a file.
        /// </summary>
        File = 0,

        /// <summary>
        /// Item is a folder.
        /// </summary>
        Folder = 1,
    }
}
