namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents the process which initiated file system operation.
    /// </summary>
    public interface IProcessInfo
    {
        /// <summary>
        /// Gets the process ID.
        /// </summary>
        uint ProcessId { get; }

        /// <summary>
        /// The fully qualified, NT path of the process image file.
        /// </summary>
        string ImagePath { get; }
    }
}
