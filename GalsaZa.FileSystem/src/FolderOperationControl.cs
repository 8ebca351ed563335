namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Controls how a folder operation is handled.
    /// </summary>
    public enum FolderOperationControl
    {
        /// <summary>
        /// Allows the operation.
        /// </summary>
        AllowOperation = 6,

        /// <summary>
        /// Prevents the operation.
        /// </summary>
        PreventOperation = 7,

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        CancelOperation = 2,
    }
}
