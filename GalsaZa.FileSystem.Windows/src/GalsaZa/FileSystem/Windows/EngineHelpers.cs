using System;
using System.Threading;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Keys of the ETags kept in an item's custom data.
    /// </summary>
    internal static class CustomPropertyNames
    {
        public const string ContentETag = "ContentETag";

        public const string MetadataETag = "MetadataETag";
    }

    internal static class Utils
    {
        /// <summary>Search pattern that matches every item.</summary>
        public const string AllFilter = "*";
    }

    /// <summary>
    /// Names the pipe the shell extensions reach the engine of a sync root through.
    /// </summary>
    internal static class RpcChannel
    {
        public static string GetChannelName(string path)
        {
            string root = path.TrimEnd('\\', '/').ToUpperInvariant();
            return "GalsaZa.FileSystem." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root)), 0, 8);
        }
    }

    /// <summary>
    /// Sizes of a placeholder's data.
    /// </summary>
    public class FileDataSizeInfo
    {
        /// <summary>Bytes of data on disk.</summary>
        public long OnDiskDataSize { get; }

        /// <summary>Bytes of data that are in sync with the remote storage.</summary>
        public long ValidatedDataSize { get; }

        /// <summary>Bytes of data changed locally.</summary>
        public long ModifiedDataSize { get; }

        public FileDataSizeInfo(long onDiskDataSize, long validatedDataSize, long modifiedDataSize)
        {
            OnDiskDataSize = onDiskDataSize;
            ValidatedDataSize = validatedDataSize;
            ModifiedDataSize = modifiedDataSize;
        }
    }

    /// <summary>
    /// Bounds how many transfers and how many operation notifications run at once.
    /// </summary>
    internal class ConcurrencyLimiter
    {
        private int maxTransferConcurrentRequests;
        private int maxOperationsConcurrentRequests;
        private SemaphoreSlim transfers;

        public ConcurrencyLimiter(int maxTransferConcurrentRequests, int maxOperationsConcurrentRequests)
        {
            SetMaxTransferConcurrentRequests(maxTransferConcurrentRequests);
            this.maxOperationsConcurrentRequests = maxOperationsConcurrentRequests;
        }

        public int GetMaxTransferConcurrentRequests() => maxTransferConcurrentRequests;

        /// <summary>Transfers already running keep their slot; new ones wait for the new limit.</summary>
        public void SetMaxTransferConcurrentRequests(int value)
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value));
            maxTransferConcurrentRequests = value;
            transfers = new SemaphoreSlim(value, value);
        }

        public int GetMaxOperationsConcurrentRequests() => maxOperationsConcurrentRequests;

        public void SetMaxOperationsConcurrentRequests(int value)
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value));
            maxOperationsConcurrentRequests = value;
        }

        /// <summary>Waits for a transfer slot; disposing the result frees it.</summary>
        public ItemWriteContext Enter(CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore = transfers;
            semaphore.Wait(cancellationToken);
            return new ItemWriteContext(semaphore);
        }
    }

    /// <summary>
    /// A transfer slot taken from <see cref="ConcurrencyLimiter"/>.
    /// </summary>
    internal class ItemWriteContext : IDisposable
    {
        private SemaphoreSlim semaphore;

        internal ItemWriteContext(SemaphoreSlim semaphore)
        {
            this.semaphore = semaphore;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref semaphore, null)?.Release();
        }
    }
}
