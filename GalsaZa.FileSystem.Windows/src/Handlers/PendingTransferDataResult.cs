using Contexts;
using GalsaZa.FileSystem;
using System;
using System.Threading.Tasks;

namespace Handlers
{
    /// <summary>
    /// Data transfer result context that does not support returning data.
    /// </summary>
    internal class PendingTransferDataResult : SyncStatusResultContext, ITransferDataResultContext, IResultContext, IResultContextBase
    {
        /// <summary>
        /// Creates instance of this class.
        /// </summary>
        internal PendingTransferDataResult()
        {
        }

        ///<inheritdoc/>
        public Task<OperationResult> ReturnDataAsync(byte[] buffer, long offset, long length)
        {
            // Returns a faulted task instead of throwing, so callers see NotSupportedException
            // only when they await the result.
            return Task.FromException<OperationResult>(new NotSupportedException());
        }

    }
}
