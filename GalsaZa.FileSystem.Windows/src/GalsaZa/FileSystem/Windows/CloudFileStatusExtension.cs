using Handlers;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Extension methods for <see cref="CloudFileStatus"/>.
    /// </summary>
    public static class CloudFileStatusExtension
    {
        /// <summary>
        /// Gets message corresponding to status code.
        /// </summary>
        /// <param name="cloudFileStatus">Cloud Files status.</param>
        /// <returns>Error message.</returns>
        public static string GetMessage(this CloudFileStatus cloudFileStatus) => ErrorInfo.GetMessage((uint)cloudFileStatus);
    }
}
