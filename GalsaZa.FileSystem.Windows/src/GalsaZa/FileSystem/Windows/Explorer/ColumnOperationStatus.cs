namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Status of the operation.
    /// </summary>
    public enum ColumnOperationStatus
    {
        /// <summary>
        /// Operation successfully completed.
        /// </summary>
        Success,
        /// <summary>
        /// Operation failed.
        /// </summary>
        Failed,
        /// <summary>
        /// Operation failed with exception.
        /// </summary>
        Exception
    }
}
