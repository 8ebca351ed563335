using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Provides methods to copy all data from source stream to the destination stream.
    /// </summary>
    public static class StreamCopy
    {
        /// <summary>
        /// This asynchronously copies the contents of the current stream to another stream.
        /// </summary>
        /// <param name="source">The stream to read from.</param>
        /// <param name="destination">The stream to write to.</param>
        /// <param name="bufferSize">The size of the buffer. This value must be greater than zero.</param>
        /// <param name="count">The number of bytes to read from the current stream and write to the destination stream.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous copy operation.</returns>
        /// <exception cref="NotSupportedException">The current stream does not support reading.</exception>
        /// <exception cref="NotSupportedException">The destination stream does not support writing.</exception>
        /// <exception cref="ObjectDisposedException"><see cref="Stream" /> disposed.</exception>
        /// <exception cref="InvalidOperationException"><see cref="Stream" /> is currently in use by a previous read/write operation.</exception>
        /// <exception cref="StatusException">Thrown if the source stream ends before <paramref name="count" /> bytes are copied.</exception>
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, long count, CancellationToken cancellationToken = default)
        {
            // A zero or negative bufferSize makes the buffer unusable, so it must be greater than
            // zero.
            byte[] buffer = new byte[bufferSize];
            int bytesRead;
            while (count > 0 &&
                (bytesRead = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count), cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                count -= bytesRead;
            }

            // The source ended early; a short copy is reported as a failure rather than accepted
            // as complete.
            if (count > 0)
            {
                throw new StatusException(CloudFileStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL);
            }
        }
    }
}
